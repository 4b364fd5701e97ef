/*
 * Minimal gallery item: an id, a title and a creation time.
 */
using System;

namespace ui.screens.gallery
{
    public interface IGalleryData
    {
        String Id { get; }
        String Title { get; }
        DateTime DateCreated { get; }
    }
}
