/*
 * Exercises Invoker through xUnit facts, each on its own instance that using disposes. Run wraps
 * script strings into the collection ExecutePowerShellScriptSync takes. The facts check that
 * session state survives between calls, that scripts in one call chain as a pipeline, that
 * GetErrorMessages reports only the latest run, and that Dispose resets the session.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using PowerShellLibrary;
using Xunit;

namespace PowerShellLibrary.Tests
{
    public class InvokerTests
    {
        private static Collection<PSObject> Run(Invoker invoker, params string[] scripts)
        {
            return invoker.ExecutePowerShellScriptSync(new Collection<string>(scripts));
        }

        [Fact]
        public void ExecutePowerShellScriptSyncKeepsSessionAndRunsScriptsAsOnePipeline()
        {
            using (Invoker invoker = new Invoker())
            {
                // $base starts unset, so += 40 yields 40; the variable and function persist, and
                // Add-Two 40 then returns 42.
                Run(invoker, "$base += 40; function Add-Two($n) { $n + 2 }");
                Assert.Equal(42, Run(invoker, "Add-Two $base")[0].BaseObject);

                // The first script's output 1, 2, 3 reaches the second as $input, giving 10, 20,
                // 30.
                Collection<PSObject> output = Run(invoker, "1, 2, 3", "$input | ForEach-Object { $_ * 10 }");
                Assert.Equal(new object[] { 10, 20, 30 }, output.Select(item => item.BaseObject));
            }
        }

        [Fact]
        public void GetErrorMessagesAppendsMessagesOfTheLastRun()
        {
            using (Invoker invoker = new Invoker())
            {
                Collection<string> messages = new Collection<string> { "kept" };
                // Before any run there are no errors, so false comes back and "kept" stays.
                Assert.False(invoker.GetErrorMessages(messages));

                Run(invoker, "Write-Error 'first fault'");
                Assert.True(invoker.GetErrorMessages(messages));
                Assert.Equal(new[] { "kept", "first fault" }, messages);
                // A null collection still gets true, so the result only reports whether errors
                // exist.
                Assert.True(invoker.GetErrorMessages(null));

                Run(invoker, "Write-Error 'second fault'");
                Collection<string> secondMessages = new Collection<string>();
                Assert.True(invoker.GetErrorMessages(secondMessages));
                // Only the second run's message appears, so each run replaces the previous errors.
                Assert.Equal(new[] { "second fault" }, secondMessages);

                Run(invoker, "'clean'");
                Assert.False(invoker.GetErrorMessages(new Collection<string>()));
            }
        }

        [Fact]
        public void DisposeEndsTheSessionAndALaterCallStartsAFreshOne()
        {
            using (Invoker invoker = new Invoker())
            {
                Run(invoker, "$kept = 'before'; Write-Error 'fault'");
                invoker.Dispose();
                Assert.False(invoker.GetErrorMessages(new Collection<string>()));

                // After Dispose the session is new, so $kept is unset and the comparison is true.
                Assert.Equal(true, Run(invoker, "$null -eq $kept")[0].BaseObject);
            }
        }

        [Fact]
        public void ExecutePowerShellScriptSyncThrowsOnEmptyCollectionAndTerminatingError()
        {
            using (Invoker invoker = new Invoker())
            {
                Assert.Throws<PSInvalidOperationException>(() => Run(invoker));
                Assert.Throws<RuntimeException>(() => Run(invoker, "throw 'stop'"));
            }
        }
    }
}
