Shader "Opening/Shade06/Shade06" { }
