// Stands in for the Jace library (Jace.Execution.ExecutionMode). This replacement always interprets.
namespace Jace.Execution
{
    public enum ExecutionMode
    {
        Interpreted,
        Compiled
    }
}
