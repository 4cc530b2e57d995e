Shader "Opening/WorldSigns/CastBrass" { }
