// Formulas on an initial value P, such as "P * (1 - 0.1)". P matches in any case: the lexer
// reads through CaseInsensitiveStream.
grammar PFormula;

pFormula
    : expr EOF
    ;

expr
    : op=('+' | '-') expr               # UnaryExpr
    | expr op=('*' | '/') expr          # MulDivExpr
    | expr op=('+' | '-') expr          # AddSubExpr
    | '(' expr ')'                      # WrapExpr
    | P                                 # InitialValue
    | INT                               # Integer
    | DEC                               # Decimal
    ;

PLUS    : '+' ;
MINUS   : '-' ;
MUL     : '*' ;
DIV     : '/' ;
LPAREN  : '(' ;
RPAREN  : ')' ;
P       : 'P' ;
INT     : [0-9]+ ;
DEC     : [0-9]+ [.,] [0-9]* | [.,] [0-9]+ ;
WS      : [ \t\r\n]+ -> skip ;
// Any other character becomes a token that the parser rejects.
UNKNOWN : . ;
