/*
 * Controller bound to a List of elements through LinkList, with an active flag, dirty marking and
 * release.
 */
using System.Collections.Generic;

public interface IReusableItemController<T>
{
	bool IsActive { get; set; }

	void LinkList(List<T> pElems);

	void SetDirty();

	void Release();
}
