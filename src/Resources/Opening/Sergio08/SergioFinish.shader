Shader "Belnora/Opening/Sergio08 Finish" {}
