/*
 * Turns a report's fault list into a short summary and a string key. SummarizeFaults copies and
 * ranks the faults and writes at most two into one line. It expands only the top fault into cause
 * and detail text, all through Rendering.DiagnosticReportBuilder. BuildFaultKey joins the fault
 * keys with the monitor-value flag and the bilingual setting.
 */
using System.Collections.Generic;
using System.Text;

namespace App.Session{
 /// <summary>
 /// Ma stays null, NoiDung empty and Them 0 when there are no faults or the top fault is SID-based.
 /// </summary>
 internal sealed class FaultSummary{public int SoDang;
public bool CoDm1;
public string Ma;
public bool CoBang;
public int Them;
public string NoiDung=Resources.UiText.Empty2();
public string Chu=Resources.UiText.Empty2();}
 internal static class FaultReporter{
 public static string GetFaultText(FlashTool.BattleReport report,FlashTool.FaultCode fault){return Rendering.DiagnosticReportBuilder.GetRowLabel(report,fault);}
 public static string BuildFaultKey(FlashTool.BattleReport report){StringBuilder key=new StringBuilder();foreach(FlashTool.FaultCode fault in report.DsLoi){key.Append(fault.Key).Append(';');}
// Each fault key is followed by ';', then a separator, 1 or 0 for HasMonitorValues, another
// separator and Localization.Bilingual.
return key.ToString()+Resources.UiText.ah()+(StatusBuilder.HasMonitorValues(report)?1:0).ToString()+Resources.UiText.ah()+FlashTool.Localization.Bilingual.ToString();}
 public static FaultSummary SummarizeFaults(FlashTool.BattleReport report){FaultSummary summary=new FaultSummary(){CoDm1=StatusBuilder.HasMonitorValues(report)};
// Highest severity sorts first and ties go by ascending SPN. Severity is recomputed on every
// comparison, and the copy leaves report.DsLoi in its order.
List<FlashTool.FaultCode> faults=new List<FlashTool.FaultCode>(report.DsLoi);faults.Sort(delegate(FlashTool.FaultCode x,FlashTool.FaultCode y){int severityX=Rendering.DiagnosticReportBuilder.GetMaxSeverity(x,GetFaultText(report,x));int severityY=Rendering.DiagnosticReportBuilder.GetMaxSeverity(y,GetFaultText(report,y));return severityX!=severityY?severityY.CompareTo(severityX):x.SuspectParameterNumber.CompareTo(y.SuspectParameterNumber);});
summary.SoDang=faults.Count;StringBuilder text=new StringBuilder();int shown=0;foreach(FlashTool.FaultCode fault in faults){if(shown==2){break;}
// SID-based faults, and faults whose catalog summary is empty, fall back to NhanSo, a separator
// and the FMI.
string faultText=GetFaultText(report,fault);string line=fault.IsSidBased?Resources.UiText.Empty2():FlashTool.LevelCatalog.BuildSummary(fault.SuspectParameterNumber,fault.FailureModeIdentifier,faultText);if(line.Length==0){line=fault.NhanSo+Resources.UiText.Uv()+fault.FailureModeIdentifier.ToString();}
if(shown>0){text.Append(Resources.UiText.aqD());}
text.Append(line);if(!fault.IsSidBased&&FlashTool.DiagnosticsRecorder.IsDerateSpn(fault.SuspectParameterNumber)){text.Append(Resources.UiText.ud());}
shown++;}
// With five faults, two are listed and 3 is appended after the marker.
if(faults.Count>2){text.Append(Resources.UiText.aqd()).Append(faults.Count-2);}
// Only the top-ranked fault gets cause text; for J1587 faults Ma starts with a fixed prefix and
// appends the causes only if any were found.
summary.Chu=text.ToString();if(faults.Count>0&&!faults[0].IsSidBased){FlashTool.FaultCode first=faults[0];string firstText=GetFaultText(report,first);List<FlashTool.LookupRow> causes=Rendering.DiagnosticReportBuilder.GetCauses(first,firstText);summary.Ma=first.IsJ1587?Resources.UiText.bi()+(causes.Count>0?Resources.UiText.nb()+Rendering.DiagnosticReportBuilder.DescribeCauses(causes,firstText,first.SuspectParameterNumber):Resources.UiText.Empty2()):Rendering.DiagnosticReportBuilder.DescribeCauses(causes,firstText,first.SuspectParameterNumber);string header,detail;Rendering.DiagnosticReportBuilder.SplitHeader(Rendering.DiagnosticReportBuilder.DescribeFault(first,causes,firstText),out header,out detail);summary.NoiDung=detail.Length>0?header+Resources.UiText.nb()+detail:header;if(FlashTool.DiagnosticsRecorder.IsDerateSpn(first.SuspectParameterNumber)){summary.NoiDung+=Resources.UiText.ud();}
summary.CoBang=causes.Count>0;summary.Them=faults.Count-1;}
return summary;}
}
}
