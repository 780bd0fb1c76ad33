-- Turns the example's conf from servertype 38 into 17 (0+0 and 7+7+3); start the program with the proxy setting.
UPDATE conf SET boolvar = REPLACE(boolvar, '9', '0'), boolvar1 = REPLACE(boolvar1, '6', '3')
