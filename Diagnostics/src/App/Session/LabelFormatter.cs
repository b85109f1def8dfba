/*
 * Builds a readable label for an ECU summary. GetDisplayText gives five source addresses fixed
 * labels and sends the rest to GetFallbackText. That method tries the function code when the
 * summary has a name, then the address table, and ends with the empty resource string.
 * GetDisplayName cleans the reported display name and, for names with the HP() prefix, rebuilds it
 * from GetDisplayText.
 */
using System.Text;

namespace App.Session{
 internal static class LabelFormatter{
 /// <summary>
 /// Addresses 49, 23, 33, 15 and 43 skip both lookup tables, so their text here can differ from
 /// what GetAddressName returns for the same address.
 /// </summary>
 public static string GetDisplayText(FlashTool.EcuSummary summary){switch(summary.SourceAddress)
{case 49:return Resources.UiText.aCd();
case 23:return FlashTool.Localization.Translate(Resources.UiText.apw(),Resources.UiText.apX());
case 33:return FlashTool.Localization.Translate(Resources.UiText.apx(),Resources.UiText.apY());
case 15:return FlashTool.Localization.Translate(Resources.UiText.apy(),Resources.UiText.apZ());
case 43:return Resources.UiText.apz();
default:return GetFallbackText(summary);}}
 /// <summary>
 /// The function code is consulted only when CoName is true; a null from GetFunctionName, meaning
 /// an unlisted code, drops through to the address table.
 /// </summary>
 public static string GetFallbackText(FlashTool.EcuSummary summary){if(summary.CoName){string functionName=GetFunctionName(summary.ChucNang);if(functionName!=null){return functionName;}}
return GetAddressName(summary.SourceAddress)??Resources.UiText.Empty2();}
 /// <summary>
 /// Returns null for any unlisted code so the caller can fall back. Several codes share text with
 /// an address entry, e.g. function 12 with address 15 and function 6 with address 7.
 /// </summary>
 private static string GetFunctionName(int function){switch(function)
{case 0:return FlashTool.Localization.Translate(Resources.UiText.aQA(),Resources.UiText.aQa());
case 3:return FlashTool.Localization.Translate(Resources.UiText.apr(),Resources.UiText.apS());
case 5:return FlashTool.Localization.Translate(Resources.UiText.aQB(),Resources.UiText.aQb());
case 6:return Resources.UiText.TO();
case 9:return FlashTool.Localization.Translate(Resources.UiText.aQC(),Resources.UiText.aQc());
case 12:return FlashTool.Localization.Translate(Resources.UiText.aQD(),Resources.UiText.apZ());
case 13:return FlashTool.Localization.Translate(Resources.UiText.aQd(),Resources.UiText.aQE());
case 14:return Resources.UiText.Tn();
case 19:return FlashTool.Localization.Translate(Resources.UiText.aQe(),Resources.UiText.aQF());
case 20:return FlashTool.Localization.Translate(Resources.UiText.aQf(),Resources.UiText.aQG());
case 24:return FlashTool.Localization.Translate(Resources.UiText.aQg(),Resources.UiText.aQH());
case 25:return FlashTool.Localization.Translate(Resources.UiText.aQh(),Resources.UiText.aQI());
case 129:return FlashTool.Localization.Translate(Resources.UiText.aQi(),Resources.UiText.aQJ());
case 130:return Resources.UiText.aDI();
default:return null;}}
 /// <summary>
 /// Returns null for unlisted addresses; GetFallbackText turns that into the empty resource string.
 /// </summary>
 private static string GetAddressName(int address){switch(address)
{case 0:return FlashTool.Localization.Translate(Resources.UiText.aQA(),Resources.UiText.aQa());
case 1:return FlashTool.Localization.Translate(Resources.UiText.aQj(),Resources.UiText.aQK());
case 3:return FlashTool.Localization.Translate(Resources.UiText.apr(),Resources.UiText.apS());
case 5:return FlashTool.Localization.Translate(Resources.UiText.aQB(),Resources.UiText.aQb());
case 7:return Resources.UiText.TO();
case 11:return FlashTool.Localization.Translate(Resources.UiText.aDm(),Resources.UiText.aQk());
case 15:return FlashTool.Localization.Translate(Resources.UiText.aQD(),Resources.UiText.apZ());
case 16:return FlashTool.Localization.Translate(Resources.UiText.aQd(),Resources.UiText.aQE());
case 17:return Resources.UiText.Tn();
case 23:return FlashTool.Localization.Translate(Resources.UiText.aQe(),Resources.UiText.aQF());
case 25:return FlashTool.Localization.Translate(Resources.UiText.aQf(),Resources.UiText.aQG());
case 28:return FlashTool.Localization.Translate(Resources.UiText.aQL(),Resources.UiText.aQl());
case 33:return FlashTool.Localization.Translate(Resources.UiText.aQM(),Resources.UiText.aQm());
case 35:return FlashTool.Localization.Translate(Resources.UiText.aQN(),Resources.UiText.aQn());
case 37:return FlashTool.Localization.Translate(Resources.UiText.aQO(),Resources.UiText.aQo());
case 39:return FlashTool.Localization.Translate(Resources.UiText.aQP(),Resources.UiText.aQp());
case 40:return FlashTool.Localization.Translate(Resources.UiText.aQQ(),Resources.UiText.aQq());
case 42:return Resources.UiText.aQR();
case 43:return FlashTool.Localization.Translate(Resources.UiText.aQr(),Resources.UiText.aQS());
case 48:return FlashTool.Localization.Translate(Resources.UiText.aQs(),Resources.UiText.aQT());
case 49:return FlashTool.Localization.Translate(Resources.UiText.aQt(),Resources.UiText.aQt());
case 51:return FlashTool.Localization.Translate(Resources.UiText.aQU(),Resources.UiText.aQu());
case 61:return FlashTool.Localization.Translate(Resources.UiText.aQg(),Resources.UiText.aQH());
case 62:return FlashTool.Localization.Translate(Resources.UiText.aQV(),Resources.UiText.aQv());
case 71:return FlashTool.Localization.Translate(Resources.UiText.aQW(),Resources.UiText.aQw());
case 72:return FlashTool.Localization.Translate(Resources.UiText.aQX(),Resources.UiText.aQx());
case 74:return Resources.UiText.aQY();
case 85:return FlashTool.Localization.Translate(Resources.UiText.aQy(),Resources.UiText.aQZ());
case 128:return FlashTool.Localization.Translate(Resources.UiText.aQz(),Resources.UiText.aqA());
default:return null;}}
 public static string GetDisplayName(FlashTool.EcuSummary summary){string name=summary.DisplayName??Resources.UiText.Empty2();
// For a name ending in the abG() suffix, the manufacturer text replaces it if CoName is set and
// that text is non-empty; otherwise the last seven characters are dropped.
if(name.EndsWith(Resources.UiText.abG())){string maker=summary.CoName?FlashTool.TextCatalog.GetStatusText(summary.Mfr):Resources.UiText.Empty2();name=maker.Length>0?maker:name.Substring(0,name.Length-7);}
else if(!name.StartsWith(Resources.UiText.HP())){string[] words=name.Split(' ');StringBuilder kept=new StringBuilder();
foreach(string word in words){int digits=0;foreach(char ch in word){if(char.IsDigit(ch)){digits++;}}
// A word is dropped only when it is at least 8 characters long and at least 70% digits: 'AB123456'
// (60 not below 56) is dropped, while 'ABC12345' (50 below 56) is kept.
if(word.Length<8||digits*10<word.Length*7){if(kept.Length>0){kept.Append(' ');}kept.Append(word);}}
if(kept.Length>0){name=kept.ToString();}}
// This check runs on whatever name the steps above produced. An empty display text falls back to a
// label built from the source address formatted with ie().
if(name.StartsWith(Resources.UiText.HP())){string text=GetDisplayText(summary);name=text.Length>0?Resources.UiText.HP()+text+Resources.UiText.bu():Resources.UiText.aqa()+summary.SourceAddress.ToString(Resources.UiText.ie())+Resources.UiText.bu();}
return name;}}}
