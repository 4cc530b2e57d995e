Shader "Opening/Hagrim/BrushDiffuse" { }
