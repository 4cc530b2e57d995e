Shader "SHOpeningWandcraft/LightInk" { }
