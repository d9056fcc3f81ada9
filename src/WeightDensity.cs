/*
 * Keeps a material-to-density library in a tab-separated file and parses, stores and resolves
 * densities. Stored values use invariant round-trip text and must be finite and positive, while
 * typed input is parsed more loosely.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALVINO;
internal static class WeightDensity
{
    public static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
    public static bool TryReadStored(string text,out double value)=>double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&Finite(value)&&value>0;
    public static string Store(double value){if(!Finite(value)||value<=0)throw new ArgumentOutOfRangeException(nameof(value));return value.ToString("R",CultureInfo.InvariantCulture);}
    /// <summary>
    /// A missing file gives an empty library; a later duplicate name overwrites an earlier one
    /// regardless of case.
    /// </summary>
    public static Dictionary<string,double> LoadLibrary(string path){var library=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);if(!File.Exists(path))return library;foreach(string line in File.ReadAllLines(path)){string[] fields=line.Split('\t');if(fields.Length==2&&fields[0].Trim()!=""&&TryReadStored(fields[1],out double density))library[fields[0]]=density;}return library;}
    /// <summary>
    /// Tabs or line breaks in a name would break the line format. Writing to a temporary file that
    /// then replaces the target avoids leaving a half-written library.
    /// </summary>
    public static void SaveLibrary(string path,IDictionary<string,double> library){string[] lines=library.OrderBy(p=>p.Key).Select(p=>{if(string.IsNullOrWhiteSpace(p.Key)||p.Key.IndexOfAny(['\t','\r','\n'])>=0)throw new InvalidDataException("Nome materiale non valido per la libreria.");return p.Key+"\t"+Store(p.Value);}).ToArray();Directory.CreateDirectory(Path.GetDirectoryName(path)!);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllLines(temp,lines);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{try{if(File.Exists(temp))File.Delete(temp);}catch(IOException){}}}
    /// <summary>
    /// With both separators present, the later one is the decimal mark and the other must group
    /// three digits: "7.850,5" gives 7850.5, "1,2.3" fails; otherwise commas become dots, so
    /// "1,000" gives 1.
    /// </summary>
    public static bool TryParseInput(string text,out double value){value=0;string s=Regex.Replace((text??"").Trim(),@"\s*kg(?:/m[3³])?\s*$","",RegexOptions.IgnoreCase).Trim();if(s=="")return false;int comma=s.LastIndexOf(','),dot=s.LastIndexOf('.');if(comma>=0&&dot>=0){string dec=comma>dot?",":".";string group=dec=="," ?".":",";string pattern="^[+-]?[0-9]{1,3}(?:"+Regex.Escape(group)+"[0-9]{3})+(?:"+Regex.Escape(dec)+"[0-9]+)(?:[eE][+-]?[0-9]+)?$";if(!Regex.IsMatch(s,pattern))return false;s=s.Replace(group,"").Replace(dec,".");}else s=s.Replace(',','.');return double.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&Finite(value);}
    private static string Key(string name){var sb=new System.Text.StringBuilder();string normalized=(name??"").Normalize(System.Text.NormalizationForm.FormD);for(int i=0;i<normalized.Length;i++){char c=normalized[i];if(CharUnicodeInfo.GetUnicodeCategory(c)==UnicodeCategory.NonSpacingMark||char.IsWhiteSpace(c)||c=='_'||c=='-')continue;sb.Append(char.ToUpperInvariant(c));}return sb.ToString();}
    /// <summary>
    /// An exact hit decides even when invalid. Otherwise entries sharing the accent-, case- and
    /// separator-free key must agree on one value: 2500 and 2500 resolve, 2500 and 2400 fail.
    /// </summary>
    public static bool TryResolve(string name,IDictionary<string,double> library,out double value){value=0;if(string.IsNullOrWhiteSpace(name)||library==null)return false;if(library.TryGetValue(name,out value))return Finite(value)&&value>0;string key=Key(name);if(key=="")return false;List<double> values=library.Where(p=>Key(p.Key)==key&&Finite(p.Value)&&p.Value>0).Select(p=>p.Value).Distinct().ToList();if(values.Count!=1){value=0;return false;}value=values[0];return true;}
}
