/*
 * Lists the kinds of value a parameter can hold, from text to URLs.
 */
using System;
using ClosedXML.Excel;

namespace VALVINO {
internal enum IcpParameterKind {Text,MultilineText,Boolean,Integer,Number,Url}
}
