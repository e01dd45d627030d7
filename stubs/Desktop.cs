// Stand-in for the host desktop, the dialogs and browser pages that the native core reaches through user32 and the browsers
// on Windows: the open windows, the pages that a stand-in browser shows for a URL, and opening a URL in a browser.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace ZensaRo;

public static class Desktop
{
	public class Window
	{
		private static int sCount;
		public IntPtr mHandle = (IntPtr)(++sCount);
		public string mClass, mCaption, mUrl, mTitle; // a browser's class: its name, null for the default one
		public Rectangle mRect;
		public Dictionary<string, ArrayList> mContainers = new(); // a page's forms by name, or the dialog by caption: their fields
		public string mSubmitted; // how the last form was submitted
	}

	public static readonly List<Window> Windows = new();
	public static readonly Dictionary<string, Func<Window>> Pages = new();

	public static IntPtr Open(string pUrl, string pBrowser)
	{
		var window = Pages.TryGetValue(pUrl, out var page) ? page() : new Window();
		(window.mUrl, window.mClass) = (pUrl, pBrowser);
		Windows.Add(window);
		return window.mHandle;
	}
}
