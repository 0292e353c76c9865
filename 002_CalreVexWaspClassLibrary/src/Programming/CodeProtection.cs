/*
 * Lists three code-protection levels: none, CR0 only, or all.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    public enum CodeProtection
    {
        None,
        CR0,
        All
    }
}
