/*
 * Byte codes for how a menu item shows its value, kept in the low nibble.
 */
using System;

namespace VirtualHMI
{
	public class VisualType
	{
	public const byte Fixed = 0;
	public const byte Hex	= 1;
	public const byte Decimal= 2;
	public const byte Enums	= 3;
	public const byte RadioBoxes = 4;
	public const byte CheckBoxes = 5;
	public const byte None	= 6;
	}
}
