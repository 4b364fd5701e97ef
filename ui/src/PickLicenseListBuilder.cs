/*
 * A reusable list controller that pairs PickLicenseModel items with PickLicenseView rows and adds
 * no members of its own.
 */
using UnityEngine;

public class PickLicenseListBuilder : ReusableItemController5<PickLicenseModel, PickLicenseView> { 
}
