/*
 * Callback that receives the final ProgrammingStatusCode when an operation finishes.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    public delegate void CompletionCallback(ProgrammingStatusCode status);
}
