/*
 * Attaches a version string to any kind of element; the constructor is the only way to set it.
 */
using System;

namespace DocAttributes
{
	[AttributeUsage(AttributeTargets.All)]
	public class SinceAttribute : Attribute
	{
		public string Version { get; private set; }

		public SinceAttribute(String version)
		{
			Version = version;
		}
	}
}
