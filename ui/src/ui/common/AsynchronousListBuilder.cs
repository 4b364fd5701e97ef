/*
 * Keeps at most one background build running: Build does nothing while BuildWorker is set, and
 * subclasses start work in BuildInternal by assigning a worker. Assigning a worker subscribes
 * EndWork and raises BuildStarted. Clearing it, by cancelling or when the worker ends, raises
 * BuildStoped.
 */
using UnityEngine;
using aux;
using static amazon.lib.RevisionControl;

namespace ui.common
{
    public abstract class AsynchronousListBuilder : ListBuilder
    {
        protected abstract void BuildInternal();

        public override void Build()
        {
            if (BuildWorker != null)
            {
                return;
            }
            BuildInternal();
        }

        public override void CancelBuilding()
        {
            if (BuildWorker == null)
            {
                return;
            }
            Debug.Log("------------\n" + this + " has been canceled");

            BuildWorker.cancel();
            BuildWorker = null;
        }

        private amazon.lib.RevisionControl.Worker _buildWorker;
        public amazon.lib.RevisionControl.Worker BuildWorker
        {
            get { return _buildWorker; }
            protected set
            {
                if (_buildWorker == value)
                {
                    return;
                }

                _buildWorker = value;
                if (_buildWorker != null)
                {
                    _buildWorker.OnEnded += EndWork;

                    BuildStarted();
                }
                else
                {
                    BuildStoped();
                }
            }
        }

        private void EndWork(amazon.lib.RevisionControl.Worker worker)
        {
            // Ignores end notices from a worker that was already cancelled or replaced, since
            // CancelBuilding clears the property without unsubscribing.
            if (BuildWorker != worker)
            {
                return;
            }

            BuildWorker.OnEnded -= EndWork;
            BuildWorker = null;
        }
    }
}
