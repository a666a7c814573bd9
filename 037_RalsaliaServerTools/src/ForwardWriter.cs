using System;
using System.IO;
using System.Text;

namespace Ralsalia.Server.Tools
{
	/// <summary>
	/// Takes the place of the console output while a tool runs: what is written still reaches the
	/// console, and is kept, so that the run can be reported with the tool's output. Disposing puts
	/// the console output back.
	/// </summary>
	public class ForwardWriter : TextWriter
	{
		private readonly TextWriter console;
		private readonly StringBuilder output = new StringBuilder();

		public ForwardWriter()
		{
			console = Console.Out;
			Console.SetOut(this);
		}

		public override Encoding Encoding
		{
			get { return console.Encoding; }
		}

		public override void Write(char value)
		{
			lock (output)
			{
				output.Append(value);
			}
			console.Write(value);
		}

		public override void Write(string value)
		{
			lock (output)
			{
				output.Append(value);
			}
			console.Write(value);
		}

		public override void Flush()
		{
			console.Flush();
		}

		public string GetOutputString()
		{
			lock (output)
			{
				return output.ToString();
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Console.SetOut(console);
			}
			base.Dispose(disposing);
		}
	}
}
