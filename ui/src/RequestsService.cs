/*
 * Declares an empty MonoBehaviour component with no fields or methods.
 */
using UnityEngine;
using aux;
using amazon.lib;

internal class RequestsService : MonoBehaviour
{
}
