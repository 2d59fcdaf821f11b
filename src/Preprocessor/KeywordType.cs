namespace Preprocessor
{
    /// <summary>
    /// Keywords known to the preprocessor: C++ words first, then QML words. The trailing comment on
    /// each entry gives its category and spelling. That category is not stored in the enum, so any
    /// code relying on it must be kept in line by hand.
    /// </summary>
    public enum KeywordType
    {
        /// <summary>
        /// None is the default value and marks text that is not a keyword.
        /// </summary>
        None,

        // C++
        
        Bool /* RESERVED_WORD = bool */,
        Break /* CONTROL = break */,
        Case /* RESERVED_WORD = case */,
        Char /* RESERVED_WORD = char */,
        Const /* RESERVED_WORD = const */,
        Continue /* CONTROL = continue */,
        Default /* RESERVED_WORD = default */,
        Do /* RESERVED_WORD = do */,
        Double /* RESERVED_WORD = double */,
        Else /* RESERVED_WORD = else */,
        Enum /* RESERVED_WORD = enum */,
        Extern /* RESERVED_WORD = extern */,
        Float /* RESERVED_WORD = float */,
        For /* RESERVED_WORD = for */,
        Goto /* RESERVED_WORD = goto */,
        If /* CONTROL = if */,
        Inline /* RESERVED_WORD = inline */,
        Int /* RESERVED_WORD = int */,
        Long /* RESERVED_WORD = long */,
        Register /* RESERVED_WORD = register */,
        Restrict /* RESERVED_WORD = restrict */,
        /// <summary>
        /// Return through Void are tagged OPERATOR, unlike the RESERVED_WORD entries before them.
        /// </summary>
        Return /* OPERATOR = return */,
        Short /* OPERATOR = short */,
        Signed /* OPERATOR = signed */,
        Sizeof /* OPERATOR = sizeof */,
        Static /* OPERATOR = static */,
        Struct /* OPERATOR = struct */,
        Switch /* CONTROL = switch */,
        Typedef /* OPERATOR = typedef */,
        Union /* OPERATOR = union */,
        Unsigned /* OPERATOR = unsigned */,
        Void /* OPERATOR = void */,
        While /* CONTROL = while */,
        
        // QML
        
        Property /* RESERVED_WORD = property */,
        Alias /* RESERVED_WORD = alias */,
        Color /* RESERVED_WORD = color */,
        Font /* RESERVED_WORD = font */,
        Variant /* RESERVED_WORD = variant */,
        Var /* RESERVED_WORD = var */,
        Date /* RESERVED_WORD = date */,
        Signal /* RESERVED_WORD = signal */,
        Function /* RESERVED_WORD = function */,
    }
}
