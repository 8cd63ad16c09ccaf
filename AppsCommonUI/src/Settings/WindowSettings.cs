/*
 * IWindowSettings kept in a Config file at the given path: each setter saves its value at once,
 * each getter reads the saved one. Numbers are stored in the invariant culture. Before anything is
 * saved the position and size are NaN (a WPF window's own "not set") and the state is Normal.
 */
using System;
using System.Globalization;
using System.Windows;

namespace AppsCommon.UI.Settings
{
	public class WindowSettings : IWindowSettings
	{
		public WindowSettings(string path)
		{
			this.config = new Config(path);
		}

		public double Top
		{
			get { return GetDouble("Top"); }
			set { SetDouble("Top", value); }
		}

		public double Left
		{
			get { return GetDouble("Left"); }
			set { SetDouble("Left", value); }
		}

		public double Width
		{
			get { return GetDouble("Width"); }
			set { SetDouble("Width", value); }
		}

		public double Height
		{
			get { return GetDouble("Height"); }
			set { SetDouble("Height", value); }
		}

		public WindowState State
		{
			get { return (WindowState)Enum.Parse(typeof(WindowState), this.config.GetSetting("State", WindowState.Normal.ToString())); }
			set { this.config.SetSetting("State", value.ToString()); }
		}

		private double GetDouble(string key)
		{
			return double.Parse(this.config.GetSetting(key, double.NaN.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
		}

		private void SetDouble(string key, double value)
		{
			this.config.SetSetting(key, value.ToString("R", CultureInfo.InvariantCulture));
		}

		private readonly Config config;
	}
}
