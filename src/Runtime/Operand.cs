/*
 * Lists the operators and statement kinds of the script runtime, from arithmetic and comparison to
 * calls, waits and control flow.
 */
namespace Mivalix.Runtime
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so None is 0 and the default of
    /// any unset field, and inserting a member shifts the number of every later one.
    /// </summary>
    [System.Serializable]
    public enum Operand
    {
        None,
        Plus,
        Minus,
        Multiply,
        Divide,
        And,
        Or,
        Not,
        AndAnd,
        OrOr,
        PlusPlus,
        MinusMinus,
        Equal,
        EqualEqual,
        NotEqual,
        Lower,
        Greater,
        LowerOrEqual,
        GreaterOrEqual,
        AndEqual,
        OrEqual,
        PlusEqual,
        MinusEqual,
        MultiplyEqual,
        DivideEqual,
        Modulo,
        Define,
        Set,
        Eval,
        Go,
        Call,
        Instantiate,
        Compare,
        Dot,
        EndOfLine,
        Return,
        Break,
        Statement,
        Continue,
        AddHandler,
        RemoveHandler,
        WaitFrames,
        WaitSeconds,
        WaitRealSeconds,
        WaitBreak
    }
}
