using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	/// <summary>
	/// The message line of a settings screen: while the screen is shown it displays the warnings and
	/// errors that the operations report through aux.Trace (the last one wins); Reset clears it.
	/// </summary>
	public class MessageController : MonoBehaviour
	{
		public class MessageData
		{
			public string text;
			public List<UIHelper.Link> links;
		}

		[SerializeField]
		private Text messageElement;

		private string message = string.Empty;
		private bool isListening;

		public static string ColoriseWithGreen(string text)
		{
			return Colorise(text, "#64C02A");
		}

		public static string ColoriseWithRed(string text)
		{
			return Colorise(text, "#E53935");
		}

		public static string ColoriseWithWhite(string text)
		{
			return Colorise(text, "#FFFFFF");
		}

		private static string Colorise(string text, string color)
		{
			return string.Format("<color={0}>{1}</color>", color, text);
		}

		public virtual void ViewWillAppear()
		{
			if (isListening)
				return;
			isListening = true;
			aux.Trace.WarningReceiver += ReceiveMessage;
			aux.Trace.ErrorReceiver += ReceiveMessage;
		}

		public virtual void ViewDidDisappear()
		{
			if (!isListening)
				return;
			isListening = false;
			aux.Trace.WarningReceiver -= ReceiveMessage;
			aux.Trace.ErrorReceiver -= ReceiveMessage;
		}

		public virtual void Reset()
		{
			message = string.Empty;
			Refresh();
		}

		public virtual void Refresh()
		{
			if (messageElement != null)
				messageElement.text = message;
		}

		private void ReceiveMessage(string text, string title)
		{
			message = text ?? string.Empty;
			Refresh();
		}

		protected virtual void OnDestroy()
		{
			ViewDidDisappear();
		}
	}

	/// <summary>
	/// A message area of several lines: an information line and a list of messages, each shown by a
	/// MultilineMessageView (with its links) spawned from the prefab.
	/// </summary>
	public class MultilineMessageController : MessageController
	{
		[SerializeField]
		private MultilineMessageView messageViewPrefab;
		[SerializeField]
		private Transform messagesHolder;

		private readonly List<MessageData> messages = new List<MessageData>();
		private readonly List<MultilineMessageView> views = new List<MultilineMessageView>();

		public string Information { get; set; }

		public void AddMessage(MessageData data)
		{
			messages.Add(data);
			Refresh();
		}

		public override void Reset()
		{
			messages.Clear();
			Information = null;
			base.Reset();
		}

		public override void Refresh()
		{
			base.Refresh();
			if (messageViewPrefab == null)
				return;
			var lines = new List<MessageData>();
			if (!string.IsNullOrEmpty(Information))
				lines.Add(new MessageData { text = Information });
			lines.AddRange(messages);
			while (views.Count < lines.Count)
			{
				var view = Instantiate(messageViewPrefab.gameObject);
				view.transform.SetParent(messagesHolder == null ? transform : messagesHolder, false);
				views.Add(view.GetComponent<MultilineMessageView>());
			}
			for (int i = 0; i < views.Count; i++)
			{
				views[i].gameObject.SetActive(i < lines.Count);
				if (i < lines.Count)
					views[i].Refresh(lines[i].text, i, lines[i].links);
			}
		}
	}
}
