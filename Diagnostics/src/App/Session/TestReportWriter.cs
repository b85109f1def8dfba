/*
 * Loads a test scenario and turns its state into text. LoadScenario picks the configured sequence
 * or the default one. DescribeRunProgress and EvaluateStep describe a SequenceRunner and a step,
 * and WriteScenarioReport writes every step's outcome and measurements to a file. Units come from
 * FindDescriptionByName, and numbers pass through FlashTool.UnitConverter with them before
 * display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Session{
 internal static partial class TestReportWriter{
 /// <summary>
 /// Returns the Unit of the first definition whose Name matches exactly, searching groups in
 /// dictionary order; no match gives the empty resource string.
 /// </summary>
 public static string FindDescriptionByName(string name){foreach(FlashTool.SignalDefinition[]group in FlashTool.ParameterTables.ParameterGroups.Values){foreach(FlashTool.SignalDefinition definition in group){if(definition.Name==name){return definition.Unit;}
}
}return Resources.UiText.Empty2();}
 /// <summary>
 /// Two operator strings are swapped for display labels; any other operator is returned as is.
 /// </summary>
 public static string MapStatusLabel(string op){if(op==Resources.UiText.aLu()){return Resources.UiText.aqE();}
if(op==Resources.UiText.aLV()){return Resources.UiText.aqe();}
return op;}
 /// <summary>
 /// LoadSettings must run first because KichBanFile and TestDuong are read afterwards. Any
 /// exception while loading is swallowed, so a missing or unreadable file both end in
 /// Sequence.LoadDefault.
 /// </summary>
 public static Sequence LoadScenario(){SessionConfig.LoadSettings();Sequence sequence=null;if(SessionConfig.KichBanFile.Length>0&&File.Exists(SessionConfig.KichBanFile)){try{sequence=Sequence.Load(SessionConfig.KichBanFile);}
catch{}
}
if(sequence==null){sequence=Sequence.LoadDefault();}
return sequence.FilterForMode(SessionConfig.TestDuong);}
 /// <summary>
 /// Finished runners and runners with no current step get the same text. Otherwise the step number
 /// is 1-based, so Index 2 of a five-step script shows 3 and 5, then the step name in upper case.
 /// </summary>
 public static string DescribeRunProgress(SequenceRunner runner){Step step=runner.BuocHienTai;if(runner.Xong||step==null){return FlashTool.Localization.Translate(Resources.UiText.aqF(),Resources.UiText.aqf());}
return FlashTool.Localization.Translate(Resources.UiText.aqG(),Resources.UiText.aqg())+(runner.Index+1).ToString()+Resources.UiText.bG()+runner.Script.Buoc.Count.ToString()+Resources.UiText.Jr()+step.Name.ToUpperInvariant();}
 /// <summary>
 /// A step already in state Dat passes without its conditions being checked.
 /// </summary>
 public static StepResult EvaluateStep(Step step,FlashTool.BattleReport report){if(step.State==StepState.Dat){return new StepResult(){Chu=FlashTool.Localization.Translate(Resources.UiText.aqH(),Resources.UiText.aqh()),Tot=true};}
// Stops at the first failing wait condition, so at most one condition is reported.
Condition failed=null;foreach(Condition condition in step.WaitConditions){if(!condition.Evaluate(report.Gt)){failed=condition;break;}
}
if(failed==null){return new StepResult(){Chu=FlashTool.Localization.Translate(Resources.UiText.aqI(),Resources.UiText.aqi()),Tot=true};}
// The failure text names the signal, the operator label and the threshold converted with the
// signal's unit. It then gives the current value, or a no-value text when Gt lacks the signal.
double value;bool hasValue=report.Gt.TryGetValue(failed.Name,out value);string unit=FindDescriptionByName(failed.Name);return new StepResult(){Chu=GetSignalName(failed.Name)+FlashTool.Localization.Translate(Resources.UiText.aqJ(),Resources.UiText.aqj())+MapStatusLabel(failed.Operator)+Resources.UiText.aL()+FlashTool.UnitConverter.ConvertUnit(failed.ResolveThreshold(report.Gt),unit).ToString(Resources.UiText.oF())+(hasValue?FlashTool.Localization.Translate(Resources.UiText.aqL(),Resources.UiText.aql())+FlashTool.UnitConverter.ConvertUnit(value,unit).ToString(Resources.UiText.oF())+Resources.UiText.w():FlashTool.Localization.Translate(Resources.UiText.aqK(),Resources.UiText.aqk())),Tot=false};}
 /// <summary>
 /// Replaces any existing report file in the folder and writes UTF-8 with a byte-order mark.
 /// </summary>
 public static void WriteScenarioReport(string folder,Sequence sequence){StreamWriter writer=new StreamWriter(Path.Combine(folder,Resources.UiText.aqM()),false,new UTF8Encoding(true));
try{writer.WriteLine(FlashTool.Localization.Translate(Resources.UiText.aqm(),Resources.UiText.aqN())+sequence.Name);
writer.WriteLine(new string('-',74));
for(int index=0;index<sequence.Buoc.Count;index++){Step step=sequence.Buoc[index];string status;switch(step.State){case StepState.Dat:status=FlashTool.Localization.Translate(Resources.UiText.aqn(),Resources.UiText.aqO());break;
case StepState.BoQua:status=FlashTool.Localization.Translate(Resources.UiText.aqo(),Resources.UiText.aqP());break;
case StepState.DangLam:status=FlashTool.Localization.Translate(Resources.UiText.aqp(),Resources.UiText.aqQ());break;
default:status=FlashTool.Localization.Translate(Resources.UiText.aqq(),Resources.UiText.aqR());break;
}
writer.WriteLine();writer.WriteLine(FlashTool.Localization.Translate(Resources.UiText.aqr(),Resources.UiText.aqS())+(index+1).ToString()+Resources.UiText.bY()+step.Name+Resources.UiText.aqs()+status+Resources.UiText.bu());
// Timing appears only for a start time of zero or more, and the end time only when KetThucGiay is
// non-negative too.
if(step.BatDauGiay>=0){writer.WriteLine(FlashTool.Localization.Translate(Resources.UiText.aqT(),Resources.UiText.aqt())+step.BatDauGiay.ToString(Resources.UiText.nP())+(step.KetThucGiay>=0?FlashTool.Localization.Translate(Resources.UiText.aqU(),Resources.UiText.aqu())+step.KetThucGiay.ToString(Resources.UiText.nP()):Resources.UiText.Empty2())+FlashTool.Localization.Translate(Resources.UiText.aqV(),Resources.UiText.aqv())+step.TichGiay.ToString(Resources.UiText.nP())+FlashTool.Localization.Translate(Resources.UiText.aqW(),Resources.UiText.aqw())+step.GiuGiay.ToString(Resources.UiText.nP())+Resources.UiText.aqX());}
if(step.ClearsOnEnd&&!string.IsNullOrEmpty(step.ClearedBy)){writer.WriteLine(FlashTool.Localization.Translate(Resources.UiText.aqx(),Resources.UiText.aqY())+step.ClearedBy);}
if(!string.IsNullOrEmpty(step.Reason)){writer.WriteLine(FlashTool.Localization.Translate(Resources.UiText.aqy(),Resources.UiText.aqZ())+step.Reason);}
// A measurement with no samples gets one no-data line; otherwise the average, DoMin and DoMax are
// converted with the signal's unit.
foreach(Measurement measurement in step.Kiem){if(measurement.Count==0){writer.WriteLine(Resources.UiText.aad()+measurement.Nhan+FlashTool.Localization.Translate(Resources.UiText.aqz(),Resources.UiText.aRA()));}
else{string unit=FindDescriptionByName(measurement.Name);string line=Resources.UiText.aad()+measurement.Nhan+FlashTool.Localization.Translate(Resources.UiText.aRa(),Resources.UiText.aRB())+FlashTool.UnitConverter.ConvertUnit(measurement.Average,unit).ToString(Resources.UiText.oF())+Resources.UiText.aL()+FlashTool.UnitConverter.NormalizeUnit(unit)+FlashTool.Localization.Translate(Resources.UiText.aRb(),Resources.UiText.aRC())+FlashTool.UnitConverter.ConvertUnit(measurement.DoMin,unit).ToString(Resources.UiText.oF())+FlashTool.Localization.Translate(Resources.UiText.aRc(),Resources.UiText.aRD())+FlashTool.UnitConverter.ConvertUnit(measurement.DoMax,unit).ToString(Resources.UiText.oF())+Resources.UiText.w();switch(measurement.Evaluate()){case 0:line+=FlashTool.Localization.Translate(Resources.UiText.aRe(),Resources.UiText.aRF())+(double.IsNaN(measurement.Min)?Resources.UiText.Empty2():Resources.UiText.aRf()+measurement.Min.ToString(Resources.UiText.oF()))+(double.IsNaN(measurement.Max)?Resources.UiText.Empty2():Resources.UiText.aRG()+measurement.Max.ToString(Resources.UiText.oF()))+Resources.UiText.w();break;
// For result 0 only the limits that are not NaN are appended; 1 and any other value get fixed
// texts.
case 1:line+=FlashTool.Localization.Translate(Resources.UiText.aRd(),Resources.UiText.aRE());break;
default:line+=FlashTool.Localization.Translate(Resources.UiText.aRg(),Resources.UiText.aRH());break;
}writer.WriteLine(line);
}}}
// The finally block flushes and closes the writer even when a write throws.
writer.WriteLine();writer.WriteLine(FlashTool.Localization.Translate(Resources.UiText.aRh(),Resources.UiText.aRI()));writer.WriteLine(FlashTool.Localization.Translate(Resources.UiText.aRi(),Resources.UiText.aRJ()));}finally{writer.Flush();
writer.Close();}
}
 /// <summary>
 /// Each key maps to a pair of strings; the keys include all five entries of AxisPresets.KIM_TRAM.
 /// </summary>
 private static readonly Dictionary<string,string[]>TenTs=new Dictionary<string,string[]>(){{Resources.UiText.Ni(),new[]{Resources.UiText.aRj(),Resources.UiText.aRK()}
},{Resources.UiText.Qi(),new[]{Resources.UiText.aoL(),Resources.UiText.aJr()}},{Resources.UiText.QI(),new[]{Resources.UiText.WE(),Resources.UiText.aRk()}},{Resources.UiText.QM(),new[]{Resources.UiText.xu(),Resources.UiText.aRL()}},{Resources.UiText.Qr(),new[]{Resources.UiText.aoy(),Resources.UiText.yB()}},{Resources.UiText.QU(),new[]{Resources.UiText.aoz(),Resources.UiText.aJk()}},{Resources.UiText.qd(),new[]{Resources.UiText.aRl(),Resources.UiText.aJq()}},{Resources.UiText.qB(),new[]{Resources.UiText.Wx(),Resources.UiText.WY()}},{Resources.UiText.qL(),new[]{Resources.UiText.Ww(),Resources.UiText.WX()}},{Resources.UiText.QZ(),new[]{Resources.UiText.aRM(),Resources.UiText.aoM()}},{Resources.UiText.Qn(),new[]{Resources.UiText.xv(),Resources.UiText.aoj()}},{Resources.UiText.Qu(),new[]{Resources.UiText.aoK(),Resources.UiText.aok()}},{Resources.UiText.Re(),new[]{Resources.UiText.aRm(),Resources.UiText.aRN()}},{Resources.UiText.RE(),new[]{Resources.UiText.aRn(),Resources.UiText.aRO()}},{Resources.UiText.QG(),new[]{Resources.UiText.aRo(),Resources.UiText.aJR()}},};}
}
