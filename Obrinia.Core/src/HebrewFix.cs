/*
 * Repairs Hebrew text by remapping DOS-style letter codes through Map, reversing Hebrew strings
 * while keeping numbers readable, and guessing the text's order from where final letter forms
 * appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obrinia.Core {

public static class HebrewFix
{
    static readonly Dictionary<char, char> Map = Build();
    const string Finals = "ךםןףץ";    const string NonFinals = "כמנפצ";
    static readonly Regex Heb = new Regex("[א-ת]"), Number = new Regex(@"\d+(?:[.,:/]\d+)*");

    /// <summary>
    /// Maps chars 128 to 154 onto א through ת in order, then adds code page 1255's decoding of
    /// those bytes; if that fails, the catch keeps only the first mapping.
    /// </summary>
    static Dictionary<char,char> Build(){ var m=new Dictionary<char,char>(); var bytes=Enumerable.Range(128,27).Select(i=>(byte)i).ToArray();for(int i=0;i<27;i++) m[(char)(128+i)]=(char)('א'+i); try{var s=System.Text.Encoding.GetEncoding(1255).GetString(bytes);for(int i=0;i<27 && i<s.Length;i++) if(s[i]!='?' && !m.ContainsKey(s[i])) m[s[i]]=(char)('א'+i);}catch{} return m; }
    public static bool LooksDos(string s)=>s!=null&&!Heb.IsMatch(s)&&s.Count(Map.ContainsKey)>=3;
    /// <summary>
    /// Example: "אב 12" reverses to "21 בא", then the digit run is flipped back, giving "12 בא".
    /// </summary>
    public static string ToStored(string logical){if(string.IsNullOrEmpty(logical)||!Heb.IsMatch(logical))return logical; var a=logical.ToCharArray();Array.Reverse(a);return Number.Replace(new string(a),m=>{var d=m.Value.ToCharArray();Array.Reverse(d);return new string(d);});}
    public static string Printed(string stored)=>ToStored(stored);
    public static string DosToWindows(string s)=>LooksDos(s)?new string(s.Select(c=>Map.TryGetValue(c,out var b)?b:c).ToArray()):s;
    /// <summary>
    /// Any run of two or more letters that ends in a final form votes logical; one that starts with
    /// a final or ends in its non-final partner vetoes it.
    /// </summary>
    public static bool LooksLogical(string s){if(string.IsNullOrEmpty(s)||!Heb.IsMatch(s))return false;int f=0,n=0;foreach(Match m in Regex.Matches(s,@"[א-ת]{2,}")){char first=m.Value[0],last=m.Value[m.Value.Length-1];if(Finals.IndexOf(last)>=0)f++;if(Finals.IndexOf(first)>=0||NonFinals.IndexOf(last)>=0)n++;}return f>0&&n==0;}
}

}
