Shader "SHOpeningWandcraft/PigmentedStone" { }
