Shader "Belnora/Opening/Sergio08 Glaze" {}
