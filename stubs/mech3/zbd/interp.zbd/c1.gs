; interpreter script of world c1
world c1
mission c1m1
