/*
 * Turns a power curve's rpm buckets into a chart model with padded ranges, ticks, axis labels and
 * captions. BuildChart derives torque and power per bucket from the reference torque. The
 * Normalize methods then scale values against the ranges it stored.
 */
using System;
using System.Collections.Generic;

namespace App.Session{
 internal class ChartPoint{
public int Rpm;
public double Kw;
public double Nm;
/// <summary>
/// DuMau is true when the bucket has at least 100 samples.
/// </summary>
public bool DuMau;}
 internal class TorqueChart{
 public const float LE_TRAI=56f,LE_PHAI=56f,LE_TREN=30f,LE_DUOI=52f;
public string ChuTrong;
public int RpmMin;
public int RpmMax;
public int BuocRpm;
public double KwMax;
public double NmMax;
public bool CoDinh;
public int RpmDinh;
public string ChuDinh;
public string ChuChan;
public string NhanRpm;
/// <summary>
/// The ranges stay 0 on a chart returned early, so these only make sense after a full BuildChart.
/// </summary>
public double NormalizeRpm(double rpm){return(rpm-RpmMin)/(RpmMax-RpmMin);}
 public double NormalizeKw(double kw){return kw/KwMax;}
 public double NormalizeNm(double nm){return nm/NmMax;}
 public readonly List<ChartPoint>Diem=new List<ChartPoint>();
public readonly List<int>MocRpm=new List<int>();
public readonly string[]NhanKw=new string[5],NhanNm=new string[5];
 public static TorqueChart CreateFromEngine(FlashTool.PowerCurve curve){return curve!=null?BuildChart(curve.GetBuckets(),curve.Tref,curve):BuildChart(new List<FlashTool.RpmBucket>(),0,null);}
 /// <summary>
 /// With no reference torque or no buckets, only ChuTrong is set; CreateFromEngine passes torque 0
 /// for a null curve.
 /// </summary>
 public static TorqueChart BuildChart(List<FlashTool.RpmBucket> buckets,double referenceTorque,FlashTool.PowerCurve curve){TorqueChart chart=new TorqueChart();if(referenceTorque<=0||buckets==null||buckets.Count==0){chart.ChuTrong=referenceTorque<=0?FlashTool.Localization.Translate(Resources.UiText.aRQ(),Resources.UiText.aRq()):FlashTool.Localization.Translate(Resources.UiText.aRP(),Resources.UiText.aRp());return chart;}
int minRpm=int.MaxValue,maxRpm=int.MinValue;double maxKw=10,maxNm=100;
foreach(FlashTool.RpmBucket bucket in buckets){if(bucket.Rpm<minRpm){minRpm=bucket.Rpm;
}
if(bucket.Rpm>maxRpm){maxRpm=bucket.Rpm;
}
// Torque is MaxPc percent of the reference and power is torque times rpm over 9549: 80% of 2000
// gives 1600 Nm, about 201 kW at 1200 rpm.
double kw=bucket.MaxPc*referenceTorque/100d*bucket.Rpm/9549d,nm=bucket.MaxPc*referenceTorque/100d;if(kw>maxKw){maxKw=kw;
}
if(nm>maxNm){maxNm=nm;
}
chart.Diem.Add(new ChartPoint(){Rpm=bucket.Rpm,Kw=kw,Nm=nm,DuMau=bucket.SampleCount>=100});
}
// Rpm is padded by 100 on each side with a floor of 400; kW and Nm peaks, starting from 10 and
// 100, get 15% headroom.
minRpm=Math.Max(400,minRpm-100);
maxRpm+=100;maxKw*=1.15;maxNm*=1.15;
// Labels run top down: a 240 kW scale gives 240, 180, 120, 60, 0.
chart.RpmMin=minRpm;chart.RpmMax=maxRpm;chart.KwMax=maxKw;chart.NmMax=maxNm;for(int index=0;index<=4;index++){chart.NhanKw[index]=Math.Round(maxKw*(4-index)/4d).ToString();chart.NhanNm[index]=Math.Round(maxNm*(4-index)/4d).ToString();}
// Buckets at 600–2100 rpm give a 500–2200 range, so the step is 300; the first tick rounds 500 up
// to 600, and the last tick is 2100.
chart.BuocRpm=maxRpm-minRpm>1500?300:200;int tick=(minRpm+chart.BuocRpm-1)/chart.BuocRpm*chart.BuocRpm;while(tick<=maxRpm){chart.MocRpm.Add(tick);
tick+=chart.BuocRpm;}
// The peak caption gives kW, horsepower as kW times 1.341, and the peak rpm.
chart.NhanRpm=FlashTool.Localization.Translate(Resources.UiText.vu(),Resources.UiText.vV());FlashTool.RpmBucket peak=curve!=null?curve.FindPeak():null;if(peak!=null){double peakKw=curve.ComputePowerKw(peak.MaxPc,peak.Rpm);string peakText=peakKw.ToString(Resources.UiText.HO())+Resources.UiText.aRR()+(peakKw*1.341).ToString(Resources.UiText.nP())+Resources.UiText.aRr()+peak.Rpm.ToString()+FlashTool.Localization.Translate(Resources.UiText.Ok(),Resources.UiText.uF());chart.CoDinh=true;chart.RpmDinh=peak.Rpm;chart.ChuDinh=FlashTool.Localization.Translate(Resources.UiText.aRS(),Resources.UiText.aRs())+peakText;}
else{chart.ChuDinh=FlashTool.Localization.Translate(Resources.UiText.aRT(),Resources.UiText.aRt());}
chart.ChuChan=FlashTool.Localization.Translate(Resources.UiText.aRU(),Resources.UiText.aRu())+referenceTorque.ToString(Resources.UiText.nP())+FlashTool.Localization.Translate(Resources.UiText.aRV(),Resources.UiText.aRv());return chart;}
}
}
