// Discount strings such as "10+5-2.5": numbers joined by runs of signs.
grammar PercStr;

percStr
    : signs? number (signs number)* EOF
    ;

signs
    : ('+' | '-')+
    ;

number
    : INT
    | DEC
    ;

PLUS    : '+' ;
MINUS   : '-' ;
INT     : [0-9]+ ;
DEC     : [0-9]+ [.,] [0-9]* | [.,] [0-9]+ ;
WS      : [ \t\r\n]+ -> skip ;
// Any other character becomes a token that the parser rejects.
UNKNOWN : . ;
