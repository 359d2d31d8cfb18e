/*
 * Attribute that carries a single string value, set once through its constructor.
 */
using System;

namespace Worms.Tools
{
	public class StringValueAttribute : Attribute
	{
		public string StringValue { get; protected set; }
		public StringValueAttribute( string value ) { StringValue = value; }
	}
}
