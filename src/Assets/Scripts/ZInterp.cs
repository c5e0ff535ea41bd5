// The interpreter scripts of interp.zbd (keyed by lower-case name, e.g. "c1.gs").
using System.Collections.Generic;
using Mech3DotNet.Json;

public class ZInterp
{
    public Dictionary<string, InterpreterScript> scripts;

    public ZInterp(Dictionary<string, InterpreterScript> scripts)
    {
        this.scripts = scripts;
    }

    /// <summary>
    /// Finds the named script (throws KeyNotFoundException when it is missing). Nothing in the game gives its
    /// commands a meaning yet, so none is applied.
    /// </summary>
    public InterpreterScript Process(string scriptName)
    {
        return scripts[scriptName.ToLowerInvariant()];
    }
}
