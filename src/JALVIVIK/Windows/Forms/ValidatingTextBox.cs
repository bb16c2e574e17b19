/*
 * Declares an event delegate and an EventArgs subclass that carries no data.
 */
using System;
using System.Windows.Forms;

namespace JALVIVIK.Windows.Forms
{
	public delegate void ValidateFailedEventHandler(Object sender, ValidateFailedEventArgs args);

	public class ValidateFailedEventArgs : EventArgs
	{
	}
}
