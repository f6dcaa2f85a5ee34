using System;
using System.IO;
using UnityEngine;
using Xunit;

// The stand-in's console, Time.deltaTime and physics are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host's part for the tests, as example/ does it.</summary>
static class Scene
{
    public static GameObject Make(string name, GameObject parent, Vector3 localPosition = default)
    {
        GameObject made = new GameObject(name);
        made.transform.parent = parent.transform;
        made.transform.localPosition = localPosition;
        return made;
    }

    /// <summary>What the action writes to the console.</summary>
    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
}
