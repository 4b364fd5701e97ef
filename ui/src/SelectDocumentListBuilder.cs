/*
 * Binds the generic list builder to the document row model and view types. It adds no members of
 * its own.
 */
using UnityEngine;

public class SelectDocumentListBuilder : ListViewBuilder2<SelectDocumentElementModel, SelectDocumentElementView> {
}
