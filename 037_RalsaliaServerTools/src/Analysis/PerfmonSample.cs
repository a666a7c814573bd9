/*
 * Turns one comma-separated performance-counter log line into a timestamp plus numeric fields, and
 * turns the result back into text. ParseFromLine is the only way to build an instance. It splits
 * the line with PerfmonParser, checks the field count, parses field 0 as the time and parses the
 * rest as doubles. Slot 0 of Fields is left at 0.0 because the time is kept in Time, and both
 * StringValues and ToString put the formatted time in position 0.
 */
using System;
using System.Globalization;
using System.Text;

namespace Ralsalia.Server.Tools.Analysis
{
	public class PerfmonSample
	{
		public DateTime Time { get; private set; }

		private double[] FieldsInternal;
		public double[] Fields { get { return FieldsInternal; } }

		public string[] StringValues
		{
			get
			{
				string[] values = new string[FieldsInternal.Length];
				values[0] = Time.ToString(DateFormat);
				for (int i = 1; i < values.Length; i++)
				{
					// A field that failed to parse holds NaN and comes out as a single space, so a
					// blank input cell stays blank on output.
					if (!Double.IsNaN(FieldsInternal[i]))
					{
						values[i] = FieldsInternal[i].ToString();
					}
					else
					{
						values[i] = " ";
					}
				}

				return values;
			}
		}

		public const string DateFormat = "MM/dd/yyyy H:mm:ss.fff";

		public static PerfmonSample ParseFromLine(int nFields,string line)
		{
			var fields = PerfmonParser.ParseLine(line);
			// The caller sets the expected width, usually from the header line, so a short or long
			// row is rejected before any parsing.
			if (fields.Length != nFields)
			{
				throw new Exception("Wrong field count, expected - " + nFields + " fields, got - " + fields.Length);
			}

			PerfmonSample entry = new PerfmonSample();
			entry.FieldsInternal = new double[nFields];

			try 
			{
				// Parsing the date uses the invariant culture with DateFormat; the numbers use the
				// invariant culture.
				entry.Time = DateTime.ParseExact(fields[0], DateFormat, CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				throw new ApplicationException("Exception thrown while parsing date: '" + fields[0] + "'", e);
			}

			for (int i = 1; i < fields.Length; i++)
			{
				try
				{
					entry.FieldsInternal[i] = Double.Parse(fields[i], CultureInfo.InvariantCulture);
				}
				catch (Exception)
				{
					// A non-numeric cell, such as an empty one, becomes NaN instead of failing the
					// whole line.
					entry.FieldsInternal[i] = Double.NaN;
				}
			}

			return entry;
		}

		private PerfmonSample()
		{}

		public override string ToString()
		{
			var builder = new StringBuilder();
			builder.AppendFormat("\"{0}\"", Time.ToString(DateFormat));
			for (int i = 1; i < this.FieldsInternal.Length; i++)
			{
				// Unlike StringValues, this does not blank NaN fields, and it wraps each value,
				// including the time, in double quotes.
				builder.AppendFormat(",\"{0}\"", this.FieldsInternal[i].ToString());
			}

			return builder.ToString();
		}
	}
}
