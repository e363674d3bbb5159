/*
 * An empty type whose Execute method does nothing.
 */
namespace CydeLia.Launcher;

public class _Imports
{
    protected void Execute()
    {
    }
}
