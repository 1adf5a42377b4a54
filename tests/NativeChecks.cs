/*
 * Turns every private static parameterless method whose name begins with Check into one xunit
 * theory case, keyed by name, and invokes it by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// xunit finds only public classes; the checks are private members of the program's partial class.
public class NativeChecks
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

    public static IEnumerable<object[]> Names
    {
        get
        {
            return typeof(RaldaniaWindowsBrokerNative).GetMethods(Private)
                .Where(method => method.Name.StartsWith("Check") && method.GetParameters().Length == 0)
                .Select(method => new object[] { method.Name });
        }
    }

    [Theory]
    [MemberData(nameof(Names))]
    public void Run(string name)
    {
        try
        {
            typeof(RaldaniaWindowsBrokerNative).GetMethod(name, Private).Invoke(null, null);
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the check's own exception with its original stack, so a failure reports the
            // assertion rather than TargetInvocationException.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
