/*
 * Abstract base for a step built from child steps: it runs them in order and maps their progress
 * onto one 0..1 range. Init must run before Install, NeedReboot or Dispose. Init builds the list
 * through CreateSteps, initializes each child and sums the children's work into TotalWork. Install
 * gives each child a share of the bar equal to its work divided by TotalWork. After each child
 * finishes, Install calls OnStepFinished and then moves the running base forward by that share.
 */
using System;
using System.Collections.Generic;

namespace RangerInstaller.Installer.Steps
{
    public abstract class ContainerStep : IInstallStep, IDisposable
    {
        protected List<IInstallStep> Steps;
        protected double TotalWork;

        protected abstract List<IInstallStep> CreateSteps();

        public virtual void Init()
        {
            Steps = CreateSteps();

            TotalWork = 0;
            foreach (var step in Steps)
            {
                step.Init();
                TotalWork += step.GetTotalAmountOfWork();
            }
        }

        /// <summary>
        /// Disposes only the children that implement IDisposable.
        /// </summary>
        public void Dispose()
        {
            foreach (var step in Steps)
            {
                // ReSharper disable once SuspiciousTypeConversion.Global
                (step as IDisposable)?.Dispose();
            }
        }

        public double GetTotalAmountOfWork()
        {
            return TotalWork;
        }

        private class ProgressContext
        {
            /// <summary>
            /// Share of the bar used by children that have already finished; the callback lambda
            /// reads it while a child runs.
            /// </summary>
            public double BaseProgress;
        }

        /// <summary>
        /// Turns a child's 0..1 progress into overall progress. For example, children weighing 1
        /// and 3 get factors 0.25 and 0.75, so the second child at 0.5 reports 0.25 + 0.5 * 0.75 =
        /// 0.625. An indeterminate -1 is passed through unscaled.
        /// </summary>
        private double CalcOverallProgress(ProgressContext progressContext, InstallStatus stepStatus, double stepProgressFactor)
        {
            if (stepStatus.Progress == -1)
            {
                return -1;
            }

            return progressContext.BaseProgress + stepStatus.Progress * stepProgressFactor;
        }

        public void Install(Action<InstallStatus> statusCallback)
        {
            var progressContext = new ProgressContext();

            foreach (var step in Steps)
            {
                var stepProgressFactor = GetStepProgressFactor(step);
                step.Install(status => statusCallback(new InstallStatus(status.LocalizedMessage, CalcOverallProgress(progressContext, status, stepProgressFactor))));
                OnStepFinished(step);
                progressContext.BaseProgress += stepProgressFactor;
            }
        }

        protected virtual void OnStepFinished(IInstallStep step) { }

        protected double GetStepProgressFactor(IInstallStep step)
        {
            // When there is no work at all, each child gets factor 0; this avoids 0/0, which would
            // yield NaN.
            if (TotalWork == 0)
            {
                return 0;
            }
            return step.GetTotalAmountOfWork() / TotalWork;
        }

        public bool NeedReboot()
        {
            foreach (var step in Steps)
            {
                // Returns true as soon as any child needs a reboot.
                if (step.NeedReboot())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
