/*
 * Edit tracking: IsChanged and OnWasChanged report edits, ApplyChanges returns an async process,
 * and Revert undoes the edits.
 */
using System;
using threading;

namespace project.settings
{
    public interface IChangeable
    {
        bool IsChanged { get; }
        event Action OnWasChanged;
        IAsyncProcess ApplyChanges();
        void Revert();
    }
}
