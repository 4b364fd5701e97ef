/*
 * Adds document-backed deletion to gallery image models. Document reads the document from the
 * Descriptor when it is a DocumentGalleryWrapper, and Delete asks that document to remove itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using vim;
using ralveto;
using application.logic;

namespace ui.screens.gallery.mvc
{
    public abstract class ImageBasedOnDocumentModel : ImageElementModel
    {
        public ImageBasedOnDocumentModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab)
            : base(data, _controller, _viewPrefab)
        {
        }

        public ralveto.Project.IDocument Document
        {
            get
            {
                var value = Descriptor as DocumentGalleryWrapper;
                return (null == value) ? null : value.document;
            }
        }

        /// <summary>
        /// Returns false when no project is loaded. Any exception, including one from a null
        /// Document, is logged and turned into false.
        /// </summary>
        public override bool Delete()
        {
            var project = LoadedProject.Instance;
            if (null == project)
                return false;

            try
            {
                return Document.Remove();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }
    }
}
