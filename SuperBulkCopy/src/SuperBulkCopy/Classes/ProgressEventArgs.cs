/*
 * Carries an untyped array of progress values for an event, stored as passed.
 */
namespace SuperBulkCopy.Classes
{
    using System;

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(params object[] args)
        {
            Args = args;
        }

        public object[] Args { get; set; }
    }
}
