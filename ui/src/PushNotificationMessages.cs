using UnityEngine;
using services;
using aux;

public class PushNotificationMessages
{
    /// <summary>
    /// Has two placeholders; string.Format throws FormatException if given fewer than two
    /// arguments.
    /// </summary>
    public static string TestMessageWith2Params = @"Test message with 2 params. First param is {0}. Second param is {1}";
}
