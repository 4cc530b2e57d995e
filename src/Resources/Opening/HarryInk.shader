Shader "Opening/HarryInk" { }
