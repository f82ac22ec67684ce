/*
 * Turns the extraction callbacks into ordinary .NET events. Each explicit
 * IExtractableBootstrapperApplication member wraps its input in an event-args object and passes it
 * through the matching protected virtual On* method to subscribers. For begin and progress, it
 * then returns whatever Result a subscriber left on the args.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.Deployment.Bootstrapper
{
    public abstract class ExtractableBA : BootstrapperApplication, IExtractableBootstrapperApplication
    {
        public event EventHandler<ExtractBeginEventArgs> ExtractBegin;
        public event EventHandler<ExtractProgressEventArgs> ExtractProgress;
        public event EventHandler<ExtractCompleteEventArgs> ExtractComplete;

        protected virtual void OnExtractBegin(ExtractBeginEventArgs args)
        {
            // Copying the delegate before the null test means a handler removed on another thread
            // between the test and the call cannot cause a NullReferenceException.
            EventHandler<ExtractBeginEventArgs> handler = this.ExtractBegin;
            
            if (handler != null)
            {
                handler(this, args);
            }
        }

        protected virtual void OnExtractProgress(ExtractProgressEventArgs args)
        {
            EventHandler<ExtractProgressEventArgs> handler = this.ExtractProgress;
            
            if (handler != null)
            {
                handler(this, args);
            }
        }

        protected virtual void OnExtractComplete(ExtractCompleteEventArgs args)
        {
            EventHandler<ExtractCompleteEventArgs> handler = this.ExtractComplete;
            
            if (handler != null)
            {
                handler(this, args);
            }
        }

        Result IExtractableBootstrapperApplication.OnExtractBegin()
        {
            ExtractBeginEventArgs eventArgs = new ExtractBeginEventArgs();
            this.OnExtractBegin(eventArgs);
            // If a subscriber sets Result to Cancel, the extraction engine stops and reports
            // ERROR_CANCELLED; with no subscriber, the default Result of the args is returned.
            return eventArgs.Result;
        }

        Result IExtractableBootstrapperApplication.OnExtractProgress(int progressPercentage)
        {
            ExtractProgressEventArgs eventArgs = new ExtractProgressEventArgs(progressPercentage);
            this.OnExtractProgress(eventArgs);
            return eventArgs.Result;
        }

        void IExtractableBootstrapperApplication.OnExtractComplete(int status)
        {
            this.OnExtractComplete(new ExtractCompleteEventArgs(status));
        }
    }
}
