Shader "Opening/BuiltIn/ForestCorpse07" {}
