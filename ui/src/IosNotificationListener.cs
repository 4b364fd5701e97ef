/*
 * Adds nothing to PushNotificationListener; it is an empty subclass.
 */
using vrsdk;
using UnityEngine;
using services;
using aux;
using amazon.lib.Notifier;

public class IosNotificationListener : PushNotificationListener
{

}
