/*
 * Short static wrappers that fetch localized text by key through Strings, either plain or
 * formatted with arguments.
 */
using Jaltatec.Core.Localization;
namespace Jaltatec_App.Localization;
public static class L
{
    public static string T(string key)=>Strings.Get(key);
    public static string F(string key,params object[] args)=>Strings.Format(key,args);
}
