/*
 * Collects four optional values from a report's Gt map, each with a presence flag, and names the
 * source of the first ECU summary whose PgnSet contains 65276.
 */
namespace App.Session{
 internal static class MeasurementMapper{public static MeasurementSet MapMeasurement(FlashTool.BattleReport report){
MeasurementSet set=new MeasurementSet(){Nguon=Resources.UiText.Empty2()};
set.CoNl=report.Gt.TryGetValue(Resources.UiText.qt(),out set.Nl);
set.CoDef=report.Gt.TryGetValue(Resources.UiText.Re(),out set.Def);
set.CoNhiet=report.Gt.TryGetValue(Resources.UiText.RF(),out set.NhietDef);
set.CoNongDo=report.Gt.TryGetValue(Resources.UiText.ra(),out set.NongDo);
// If no summary carries 65276, Nguon stays empty.
foreach(FlashTool.EcuSummary summary in report.Hop){if(summary.PgnSet.Contains(65276)){set.Nguon=summary.SourceAddress==0?Resources.UiText.Gy():summary.SourceAddress==49?Resources.UiText.aCd():LabelFormatter.GetFallbackText(summary);break;}
}
return set;}
}
}
