/*
 * Holds preset AxisSettings objects, two sets of five column widths, and two helpers that read
 * from a report. Each preset starts from the AxisSettings defaults and overrides only the fields
 * it names. Seven of the nine presets pick between two settings based on
 * FlashTool.UnitConverter.IsMetric. The report helpers either convert one bounded value or pass
 * severity grading to InspectionRules.
 */
namespace App.Session{
 /// <summary>
 /// VungDoTu stays NaN unless a preset sets it, as CreateSpeedAxis, CreateWideAxis and
 /// CreateOffsetAxis do; ChiaNhan stays 1 except in CreateSpeedAxis and the non-metric
 /// CreateHighRangeAxis.
 /// </summary>
 internal sealed class AxisSettings{public double Min;
public double Max=100;
public double Vach=20;
public double ChiaNhan=1;
public double VungDoTu=double.NaN;
public string DonVi=Resources.UiText.Empty2();
public string DinhDang=Resources.UiText.nP();}
 internal static class AxisPresets{
 public static AxisSettings CreateSpeedAxis(){return new AxisSettings(){Min=0,Max=3000,Vach=500,ChiaNhan=100,DinhDang=Resources.UiText.nP(),VungDoTu=2600};}
 /// <summary>
 /// The first branch runs when IsMetric is false, so each two-way preset lists its non-metric
 /// settings first.
 /// </summary>
 public static AxisSettings CreatePressureAxis(){if(!FlashTool.UnitConverter.IsMetric){return new AxisSettings(){DonVi=Resources.UiText.QQ(),Min=0,Max=350,Vach=50};}
return new AxisSettings(){DonVi=Resources.UiText.xd(),Min=0,Max=50,Vach=10};}
 public static AxisSettings CreateTemperatureAxis(){return new AxisSettings(){DonVi=Resources.UiText.YZ(),Min=0,Max=160,Vach=20,DinhDang=Resources.UiText.HO()};}
 public static AxisSettings CreateFlowAxis(){if(!FlashTool.UnitConverter.IsMetric){return new AxisSettings(){DonVi=Resources.UiText.qE(),Min=0,Max=140,Vach=20};}
return new AxisSettings(){DonVi=Resources.UiText.aIJ(),Min=0,Max=90,Vach=10};}
 public static AxisSettings CreateWideAxis(){if(!FlashTool.UnitConverter.IsMetric){return new AxisSettings(){DonVi=Resources.UiText.WG(),Min=0,Max=120,Vach=20,VungDoTu=105};}
return new AxisSettings(){DonVi=Resources.UiText.aIi(),Min=100,Max=250,Vach=25,VungDoTu=221};}
 public static AxisSettings CreateHighRangeAxis(){if(!FlashTool.UnitConverter.IsMetric){return new AxisSettings(){DonVi=Resources.UiText.QQ(),Min=0,Max=700,Vach=100,ChiaNhan=100};}
return new AxisSettings(){DonVi=Resources.UiText.xd(),Min=0,Max=100,Vach=20};}
 public static AxisSettings CreateRatioAxis(){if(!FlashTool.UnitConverter.IsMetric){return new AxisSettings(){DonVi=Resources.UiText.qE(),Min=0,Max=140,Vach=20};}
return new AxisSettings(){DonVi=Resources.UiText.aIJ(),Min=0,Max=80,Vach=10};}
 public static AxisSettings CreateOffsetAxis(){if(!FlashTool.UnitConverter.IsMetric){return new AxisSettings(){DonVi=Resources.UiText.WG(),Min=0,Max=120,Vach=20,VungDoTu=105};}
return new AxisSettings(){DonVi=Resources.UiText.aIi(),Min=32,Max=250,Vach=40,VungDoTu=221};}
 public static AxisSettings CreateScaleAxis(){if(!FlashTool.UnitConverter.IsMetric){return new AxisSettings(){DonVi=Resources.UiText.QQ(),Min=0,Max=700,Vach=100};}
return new AxisSettings(){DonVi=Resources.UiText.xd(),Min=0,Max=100,Vach=20};}
 /// <summary>
 /// Both layouts sum to 100 (26+22+17.3+17.3+17.4 and 31+0+23+23+23); the narrow one gives the
 /// second column zero width.
 /// </summary>
 public static float[] GetColumnWidths(bool wide){return wide?new float[]{26f,22f,17.3f,17.3f,17.4f}:new float[]{31f,0f,23f,23f,23f};}
 public static readonly string[]KIM_TRAM={Resources.UiText.Ni(),Resources.UiText.qd(),Resources.UiText.QU(),Resources.UiText.QM(),Resources.UiText.Qr()};
 /// <summary>
 /// Only a stored value strictly between 0 and 250 is converted; a missing key, 0, a negative value
 /// or 250 and above all yield NaN.
 /// </summary>
 public static double ReadConvertedValue(FlashTool.BattleReport report){double value;if(report.Gt.TryGetValue(Resources.UiText.qr(),out value)&&value>0&&value<250){return FlashTool.UnitConverter.ConvertUnit(value,Resources.UiText.qE());}
return double.NaN;}
 /// <summary>
 /// Returns the severity unchanged; text gets the translated prefix plus detail only when severity
 /// is above zero, else the empty resource string. ReadClassCode follows the same pattern.
 /// </summary>
 public static int ReadGradeCode(FlashTool.BattleReport report,out string text){string detail;int severity=InspectionRules.GetFaultSeverity(report,100,1,17,18,out detail);text=severity>0?FlashTool.Localization.Translate(Resources.UiText.aqB(),Resources.UiText.aqb())+detail:Resources.UiText.Empty2();return severity;}
 public static int ReadClassCode(FlashTool.BattleReport report,out string text){string detail;int severity=InspectionRules.GetFaultSeverity(report,110,0,15,16,out detail);text=severity>0?FlashTool.Localization.Translate(Resources.UiText.aqC(),Resources.UiText.aqc())+detail:Resources.UiText.Empty2();return severity;}
}
}
