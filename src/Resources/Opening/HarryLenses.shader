Shader "Opening/HarryLenses" { }
