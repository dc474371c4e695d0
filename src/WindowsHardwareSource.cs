/*
 * Runs WMI selects asynchronously and blocks until they finish or the token cancels, copying the
 * named properties of each returned object into a HardwareRow. ObjectReady fills the shared list
 * from the WMI callback thread, while Completed records the final status and releases the wait.
 * Cancellation both cancels the observer and ends the wait. Fixed-drive checks go straight to
 * NativeDrive.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

namespace AlvaRio.SellerChecker
{
    internal sealed class WindowsHardwareSource : IHardwareSource
    {
        internal static EnumerationOptions AsyncQueryOptions()
        {
            return new EnumerationOptions { Rewindable = true, ReturnImmediately = false };
        }

        public List<HardwareRow> Query(string scope, string className, string[] properties, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var rows = new List<HardwareRow>();
            var status = ManagementStatus.NoError;
            var done = new ManualResetEventSlim();
            var observer = new ManagementOperationObserver();
            observer.ObjectReady += (_, args) =>
            {
                var row = new HardwareRow();
                // Each requested property is read by name, so every name must exist on the class
                // or the read fails.
                foreach (var property in properties) row[property] = args.NewObject[property];
                // The lock is needed because ObjectReady runs on a thread other than the caller's.
                lock (rows) rows.Add(row);
            };
            observer.Completed += (_, args) => { status = args.Status; done.Set(); };
            using (var searcher = new ManagementObjectSearcher(scope, "SELECT " + string.Join(", ", properties) + " FROM " + className, AsyncQueryOptions()))
            using (token.Register(observer.Cancel))
            {
                searcher.Get(observer);
                // Wait(token) throws OperationCanceledException on cancellation, so a canceled
                // query never reaches the status check below.
                done.Wait(token);
            }
            // Any status other than NoError throws, and the rows collected before the failure are
            // dropped.
            if (status != ManagementStatus.NoError) throw new InvalidOperationException("The query for " + className + " ended with " + status + ".");
            return rows;
        }

        public bool ConfirmFixedDrive(int number, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return NativeDrive.IsFixed(number);
        }
    }
}
