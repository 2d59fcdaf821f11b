/*
 * Lists the operator and punctuator kinds of the preprocessor as one enum, with None as the zero
 * value, so a default or zeroed OperatorType reads as None.
 */
namespace Preprocessor
{
    /// <summary>
    /// Operator type constants.
    /// </summary>
    public enum OperatorType
    {
        None = 0,
        /// <summary>
        /// Every value after None is implicit and consecutive: DiTokenPaste is 1, Ellipsis is 2,
        /// and so on to Hash at 55, so inserting or reordering a member shifts every later value.
        /// </summary>
        DiTokenPaste,
        Ellipsis,        
        RightAssign,      
        LeftAssign,
        AddAssign,       
        SubAssign,       
        MulAssign,       
        DivAssign,       
        ModAssign,       
        AndAssign,       
        XorAssign,       
        OrAssign,        
        RightOp,         
        LeftOp,          
        IncOp,           
        DecOp,           
        PtrOp,           
        AndOp,           
        OrOp,            
        LeOp,            
        GeOp,            
        EqOp,            
        NeOp,            
        DiLeftSquare,    
        DiRightSquare,   
        DiLeftBrace,     
        DiRightBrace,    
        DiHash,          
        /// <summary>
        /// TokenPaste (29) is a separate member from DiTokenPaste (1).
        /// </summary>
        TokenPaste,      
        Backslash,       
        Semicolon,       
        LeftBrace,       
        RightBrace,      
        Comma,           
        Colon,           
        Assign,          
        LeftParen,       
        RightParen,      
        LeftSquare,      
        RightSquare,     
        Dot,             
        BitAnd,          
        Not,             
        BitNot,          
        Minus,           
        Plus,            
        Multiply,        
        Divide,          
        Modulo,          
        Less,            
        Greater,         
        Xor,             
        BitOr,           
        QuestionMark,    
        /// <summary>
        /// Hash (55) is a separate member from DiHash (28).
        /// </summary>
        Hash
    }
}
