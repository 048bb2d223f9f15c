namespace LocalOprations
{
    /// <summary>Execution handler handed to PermissionService, which only holds it.</summary>
    public class CExecutionHandlerForBackend
    {
    }
}
