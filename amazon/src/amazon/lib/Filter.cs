/*
 * Declares hash-keyed filter contracts: one reports skipped items and a processed count; the other
 * also stores chunks, counts loaded ones and can be cleaned.
 */
using System;
using System.Linq;

namespace amazon.lib
{
    public interface IFilter {
        bool  IsSkip(ulong hash);
        int  NumProceeded { get; }
    }

    interface ILoadFilter {
        /// <summary>
        /// Every callback defaults to null, so it is optional; T must be a Chunk with a
        /// parameterless constructor.
        /// </summary>
        void GetLoaded<T>(ulong hash
            , Action<T> actionIfNotLoaded = null
            , Action<T, System.IO.Stream, S3Sample.Element> actionIfNotLoadedStream = null
            , Action<T> actionIfLoaded = null
            , Action<T> actionIfSucces = null
            , Action actionBatchFlush = null) where T : ralveto.scene.Chunk, new();
        bool  IsSkip(ulong hash);
        void  SetChunk(ulong hash, ralveto.scene.Chunk chunk);
        int  NumLoaded { get; }
        void  Clean();
    }
}
