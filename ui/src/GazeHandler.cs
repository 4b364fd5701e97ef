/// <summary>
/// Handler delegate for gaze events, receiving the sender and the gaze distance data.
/// </summary>
public delegate void GazeEventHandler(object sender, GazeEventArgs e);
