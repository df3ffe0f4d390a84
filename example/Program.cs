using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using PowerShellLibrary;

namespace Example
{
    /// <summary>
    /// Runs each command-line argument as its own call on one Invoker, printing the output
    /// objects and then, when the run had errors, their messages on standard error.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Invoker invoker = new Invoker())
            {
                foreach (string script in args)
                {
                    Collection<PSObject> output = invoker.ExecutePowerShellScriptSync(new Collection<string> { script });
                    foreach (PSObject item in output)
                    {
                        Console.WriteLine(item);
                    }
                    Collection<string> errorMessages = new Collection<string>();
                    if (invoker.GetErrorMessages(errorMessages))
                    {
                        foreach (string message in errorMessages)
                        {
                            Console.Error.WriteLine("error: " + message);
                        }
                    }
                }
            }
        }
    }
}
