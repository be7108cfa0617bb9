// Tests start scenes and send input through the example's own host code.
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestHost
{
    public static void Boot(string scene, int seed = 1)
    {
        Engine.output = null;
        Host.Boot(new HostOptions { scene = scene, seed = seed });
    }

    /// <summary>
    /// Runs each command in order and fails the test at the first one whose result sequence has an
    /// entry, using that entry as the failure message; later commands are then skipped.
    /// </summary>
    public static void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            string problem = Host.Execute(command).FirstOrDefault();
            Assert.True(problem == null, problem);
        }
    }

    /// <summary>
    /// Joins the lines that Host.Show returns with newlines.
    /// </summary>
    public static string Screen(string path = null) => string.Join("\n", Host.Show(path));
    public static bool Logged(string text) => Engine.log.Any(l => l.Contains(text));
    /// <summary>
    /// Fails if any log line begins with "[Exception]".
    /// </summary>
    public static void NoExceptions() => Assert.DoesNotContain(Engine.log, l => l.StartsWith("[Exception]"));
}
