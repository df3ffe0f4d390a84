/*
 * Runs PowerShell scripts synchronously and reports the errors of the most recent run. A runspace
 * and a PowerShell instance are created on the first run and kept for later runs. Before each run,
 * Initialize clears the pending commands and the error stream, so GetErrorMessages only sees the
 * run just made. Dispose releases both objects through Terminate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellLibrary
{
    public class Invoker : IDisposable
    {
        public Invoker()
        {
        }

        /// <summary>
        /// Returns null only when Initialize fails. Otherwise each script is added to the cleared
        /// command list and all are invoked together. The combined output objects are returned. A
        /// null collection throws when its enumerator is requested.
        /// </summary>
        public Collection<PSObject> ExecutePowerShellScriptSync(Collection<string> strScripts)
        {
            if (!Initialize())
                return null;
            IEnumerator<string> enumerator = strScripts.GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    string current = enumerator.Current;
                    this.ps.AddScript(current);
                }
            }
            finally
            {
                if (enumerator != null)
                    enumerator.Dispose();
            }
            return this.ps.Invoke();
        }

        /// <summary>
        /// Returns false when nothing has run yet, because ps is still null. Otherwise it returns
        /// HadErrors from the last Invoke. Messages are appended to the caller's collection without
        /// clearing it. A null collection is allowed and yields only the flag.
        /// </summary>
        public bool GetErrorMessages(Collection<string> errorMessages)
        {
            bool hadErrors = false;
            PowerShell powerShell = this.ps;
            if (powerShell != null)
            {
                hadErrors = powerShell.HadErrors;
                if (hadErrors)
                {
                    // Records are read from the error stream, which Initialize clears before each
                    // run, so only the last run's messages are included.
                    int count = this.ps.Streams.Error.Count;
                    if (count > 0 && errorMessages != null)
                    {
                        IEnumerator<ErrorRecord> enumerator = this.ps.Streams.Error.GetEnumerator();
                        try
                        {
                            while (enumerator.MoveNext())
                            {
                                ErrorRecord current = enumerator.Current;
                                errorMessages.Add(current.ToString());
                            }
                        }
                        finally
                        {
                            if (enumerator != null)
                                enumerator.Dispose();
                        }
                    }
                }
            }
            return hadErrors;
        }

        /// <summary>
        /// Reuses the existing instance when there is one. Without the two Clear calls, scripts and
        /// errors from earlier runs would pile up into the next run.
        /// </summary>
        private bool Initialize()
        {
            if (this.ps == null)
            {
                Runspace runspace = RunspaceFactory.CreateRunspace();
                this.runspaceForPowerShell = runspace;
                if (runspace == null)
                {
                    Terminate();
                    return false;
                }
                // The runspace is opened once here and stays open until Terminate, so later runs
                // skip this setup.
                runspace.Open();
                PowerShell powerShell = PowerShell.Create();
                this.ps = powerShell;
                if (powerShell == null)
                {
                    Terminate();
                    return false;
                }
                powerShell.Runspace = this.runspaceForPowerShell;
            }
            this.ps.Commands.Clear();
            this.ps.Streams.Error.Clear();
            return true;
        }

        /// <summary>
        /// Disposes the PowerShell instance before the runspace it uses. Nulling both fields lets a
        /// later Initialize rebuild them.
        /// </summary>
        private void Terminate()
        {
            PowerShell powerShell = this.ps;
            if (powerShell != null)
            {
                powerShell.Dispose();
                this.ps = null;
            }
            Runspace runspace = this.runspaceForPowerShell;
            if (runspace != null)
            {
                runspace.Dispose();
                this.runspaceForPowerShell = null;
            }
        }

        /// <summary>
        /// With disposing false nothing is released, and the class has no finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Terminate();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Null until the first run and again after Terminate.
        /// </summary>
        private PowerShell ps;

        private Runspace runspaceForPowerShell;
    }
}
