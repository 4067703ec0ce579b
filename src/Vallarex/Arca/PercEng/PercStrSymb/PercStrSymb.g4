// Symbolic discount and commission formulas: numbers, variables, sign runs, '|', MIN, MAX,
// COALESCE and IIF. Keywords are upper case: the lexer reads through CaseInsensitiveStream.
grammar PercStrSymb;

percStrSymb
    : expr? trailingNoise? EOF
    ;

// Signs left at the end, as in "Cliente +": dropped.
trailingNoise
    : signs
    ;

expr
    : op=signs expr                                     # UnaryExpr
    | expr op=signs expr                                # AddSubExpr
    | expr '|' expr                                     # OrExpr
    | '(' expr ')'                                      # WrapExpr
    | MIN '(' expr (',' expr)* ')'                      # MinFn
    | MAX '(' expr (',' expr)* ')'                      # MaxFn
    | COALESCE '(' expr (',' expr)* ')'                 # CoalesceFn
    | IIF '(' boolExpr ',' expr ',' expr ')'            # IifFn
    | ID                                                # Id
    | INT                                               # Integer
    | DEC                                               # Decimal
    ;

boolExpr
    : expr op=('=' | '>' | '<' | '>=' | '<=' | '!=' | '<>') expr   # CompareExpr
    | ISEMPTY '(' expr ')'                                     # IsEmptyFn
    | ISZERO '(' expr ')'                                      # IsZeroFn
    | '!' boolExpr                                             # NegateExpr
    ;

// A run of '+'/'-' signs, collapsed by SignSequenceHelper.
signs
    : ('+' | '-')+
    ;

LPAREN   : '(' ;
RPAREN   : ')' ;
COMMA    : ',' ;
PIPE     : '|' ;
NOT      : '!' ;
PLUS     : '+' ;
MINUS    : '-' ;
EQ       : '=' ;
GT       : '>' ;
LT       : '<' ;
GE       : '>=' ;
LE       : '<=' ;
NE       : '!=' ;
LTGT     : '<>' ;
MIN      : 'MIN' ;
MAX      : 'MAX' ;
COALESCE : 'COALESCE' ;
IIF      : 'IIF' ;
ISEMPTY  : 'ISEMPTY' ;
ISZERO   : 'ISZERO' ;
WS       : [ \t]+ -> skip ;
NEWLINE  : [\r\n]+ -> skip ;
// Any other character becomes a token that the parser rejects, so the error reaches its listener.
UNKNOWN  : ~[A-Z0-9_ \t\r\n(),|!+\-=<>] ;
ID       : [A-Z_] [A-Z0-9_]* ;
INT      : [0-9]+ ;
DEC      : [0-9]+ '.' [0-9]* | '.' [0-9]+ ;
