/*
 * A reusable list controller that pairs PickUserModel items with PickUserView rows and adds no
 * members of its own.
 */
using UnityEngine;

public class PickUserListBuilder : ReusableItemController5<PickUserModel, PickUserView> { 
}
