/*
 * Drives a progress bar through detection and planning. Each detected or planned package adds one
 * step toward a total of twice the package count, and PlanBegin sets the count to the package
 * count, so planning always starts at the halfway mark. Each step also sleeps briefly under
 * ProgressMutex so that fast phases stay visible. Cancelling has no effect in this phase.
 */
using System;
using System.Threading;
using System.Windows;

namespace Intel.Deployment.Bootstrapper.ViewModels
{
    public class DetectProgressViewModel : ProgressViewModel
    {
        private float ProgressCount;
        private float ProgressTotal;

        private const int ArtificialDelayInMilliseconds = 500;
        private int ArtificialDelayPerPackage;

        public DetectProgressViewModel()
        {
            if (!IsInDesignMode)
            {
                BA.Current.DetectPackageComplete += (s, e) => IncrementProgress(true);
                BA.Current.PlanPackageComplete += (s, e) => IncrementProgress(true);
                BA.Current.PlanBegin += (s, e) => IncrementProgress(false, Engine.PackageCount);
                ProgressCount = 0;
                ProgressTotal = Engine.PackageCount * 2;
                // Spreads 500 ms across all steps, with integer truncation. Example: 4 packages
                // give a total of 8 and about 62 ms per step.
                ArtificialDelayPerPackage = (int)(ArtificialDelayInMilliseconds / ProgressTotal);
            }
        }

        private void IncrementProgress(bool delay, int count = -1)
        {
            lock (ProgressMutex)
            {
                // This artificial delay is purely for the purpose of showing progress to the user.
                if (delay)
                {
                    Thread.Sleep(ArtificialDelayPerPackage);
                }

                // A count of -1 means "add one". Example with 4 packages: after four detections
                // 4/8 gives 50%; PlanBegin sets 4, which stays at 50%; each planned package then
                // adds 12.5%.
                ProgressCount = count == -1 ? ProgressCount + 1 : count;
                Progress = (ProgressCount / ProgressTotal) * 100;
            }
        }
        protected override void OnProgressCancelled()
        {
            // Force cancel not allowed in detection phase
        }
    }
}
