/*
 * Read-only project identity for revision screens: id, title, cloud flag, cache validity and cache
 * revision, and a ProjectReference.
 */
using System;
using ralveto;

namespace ui.screens.revisions
{
    public interface IProjectRevisionContext
    {
        String Id { get; }
        String Title { get; }
        Boolean IsCloud { get; }
        Boolean IsCacheValid { get; }
        String CacheRevision { get; }
        ProjectReference Reference { get; }
    }
}
