/*
 * Access levels as an enum; None is zero, the default, and Owner is four.
 */
namespace MelviRix.Test.Base
{
    public enum AccessType
    {
        None,
        Monitor,
        Operator,
        Editor,
        Owner,
    }
}
