/*
 * Declares an empty class whose Execute method has no body.
 */
using CydeLia.Launcher;

namespace CydeLia.Launcher;

public class _Imports
{
    protected void Execute()
    {
    }
}
