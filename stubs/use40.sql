-- Turns the example's conf from servertype 38 into 40 (9+9 and 7+7+8) at the https gateway stand-in.
UPDATE conf SET smsurl = N'localhost:8443', boolvar1 = REPLACE(boolvar1, '6', '8')
