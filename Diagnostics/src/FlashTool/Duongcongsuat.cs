using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FlashTool
{
    /// <summary>Một mốc vòng quay và số đo cao nhất ghi được trên mốc đó.</summary>
    internal class RpmBucket
    {
        public int Rpm;           // vòng quay, làm tròn về 100 v/p
        public long SampleCount;  // số mẫu
        public double MaxPc;      // mô-men thực lớn nhất, % mô-men tham chiếu
    }

    /// <summary>
    /// Đường công suất suy từ chính máy, khi vẫn còn đang kéo lên.
    ///
    /// SPN 513 (mô-men thực) là % của mô-men tham chiếu của chính máy
    /// (SPN 544, PGN 65251) — nên nhân ra thì có N·m, không phải con số trừu tượng.
    /// Vòng quay cho trục ngang.
    ///
    /// Đây không phải bệ thử: là số ECM tự khai trên một máy đang kéo tải,
    /// dùng để so trước/sau trên cùng một máy.
    ///
    /// Mẫu nghèo thì giấu: mỗi mốc vòng quay phải gom đủ nhiều mẫu mới tính vào
    /// đường. Ngưỡng lấy 100 mẫu (2 giây) — mốc nào chưa tới thì hiện riêng, không
    /// tô thành đường.
    /// </summary>
    internal class PowerCurve
    {
        /// <summary>
        /// All access to _moc and _tref goes through this lock, so callers on different threads
        /// never see a half-updated bucket.
        /// </summary>
        private readonly object _khoa = new object();
        private readonly Dictionary<int, RpmBucket> _moc = new Dictionary<int, RpmBucket>();
        private double _tref;
        public const int NGUONG_MAU = 100;   // < 2 giây @ 50 ms — chưa đủ để tin
        public const int RPM_MIN = 500;      // dưới này là cầm hơi

        /// <summary>
        /// The script here hardcodes NGUONG=100 and the factor 9549, and picks its peak with the
        /// same strict-greater rule as FindPeak. Changing NGUONG_MAU or ComputePowerKw does not
        /// update it. It reads each data entry as [rpm, samples, percent].
        /// </summary>
        private const string MauHtml = "<!DOCTYPE html>\r\n<html lang=\"vi\"><head><meta charset=\"utf-8\">\r\n<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\r\n<title>Đường công suất</title>\r\n<style>\r\n:root{--nen:#EDF0F2;--tam:#fff;--vien:#D3DCE1;--vien2:#E6ECEF;--chu:#0F171C;--nhan:#657781;\r\n --mo:#8A99A3;--diem:#0D5F7A;--hong:#A32C2C;--hong-n:#F8E9E9;--tt:'SFMono-Regular',Consolas,monospace}\r\n*{box-sizing:border-box}\r\nbody{margin:0;background:var(--nen);color:var(--chu);font:13.5px/1.55 'Segoe UI',system-ui,Arial}\r\n.to{max-width:980px;margin:0 auto;background:var(--tam);box-shadow:0 1px 3px rgba(15,23,28,.13);min-height:100vh}\r\n.dau{background:var(--diem);color:#fff;padding:16px 24px;display:flex;justify-content:space-between;gap:18px;flex-wrap:wrap}\r\n.dau h1{margin:0;font-size:15px;letter-spacing:.13em;text-transform:uppercase}\r\n.dau .may{font-size:22px;font-weight:700;font-family:var(--tt);margin-top:4px}\r\n.dau .r{text-align:right;font-size:12.5px;line-height:1.7;opacity:.92}\r\n.than{padding:0 24px 28px}\r\n.canh{background:var(--hong-n);border-left:4px solid var(--hong);padding:12px 16px;margin:18px 0 0;border-radius:0 5px 5px 0}\r\n.canh b{color:var(--hong)}\r\n.the{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:11px;margin-top:16px}\r\n.the>div{border:1px solid var(--vien);border-radius:6px;padding:11px 13px}\r\n.the .lb{font-size:10.5px;letter-spacing:.11em;text-transform:uppercase;color:var(--mo)}\r\n.the .v{font-family:var(--tt);font-size:22px;font-weight:700;margin:4px 0 1px}\r\n.the .v small{font-size:12px;font-weight:400;color:var(--mo)}\r\n.the .g{font-size:11.5px;color:var(--nhan)}\r\n.khung{border:1px solid var(--vien);border-radius:7px;padding:14px 16px 8px;margin-top:14px}\r\n.khung h3{margin:0 0 2px;font-size:13px;text-align:center}\r\nsvg{display:block;width:100%;height:auto;overflow:visible}\r\nsvg text{font:10.5px 'Segoe UI',system-ui,Arial;fill:var(--mo)}\r\n.luoin{stroke:var(--vien2);stroke-width:1}.truc{stroke:var(--vien);stroke-width:1}\r\ntable{width:100%;border-collapse:collapse;font-size:12px;font-family:var(--tt);margin-top:14px}\r\nth{font-family:'Segoe UI',system-ui,Arial;font-size:10px;letter-spacing:.1em;text-transform:uppercase;color:var(--mo);\r\n text-align:right;padding:5px 6px;border-bottom:1px solid var(--vien)}\r\nth:first-child{text-align:left}\r\ntd{text-align:right;padding:3px 6px;border-bottom:1px solid var(--vien2)}\r\ntd:first-child{text-align:left;color:var(--nhan)}\r\ntr.it td{background:#FBF1DC;color:#9A6A08}\r\n.ghi{background:#F7F9FA;border:1px solid var(--vien2);border-radius:5px;padding:11px 14px;margin-top:16px;font-size:11.5px;color:var(--nhan)}\r\n@media print{body{background:#fff}.to{box-shadow:none}}\r\n</style></head><body><div class=\"to\" id=\"to\"></div>\r\n<script>\r\nconst TREF=/*TREF*/0;\r\nconst D=/*DL*/[];\r\nconst MAY=\"/*MAY*/\", VIN=\"/*VIN*/\", PHIEN=\"/*PHIEN*/\";\r\nconst NGUONG=100;\r\nconst nm=pc=>pc*TREF/100, kw=(pc,r)=>nm(pc)*r/9549, hp=(pc,r)=>kw(pc,r)*1.341;\r\nconst so=(v,n)=>v.toFixed(n).replace(\".\",\",\");\r\nfunction dinh(){let b=null;D.forEach(([r,n,pc])=>{if(n<NGUONG)return;const k=kw(pc,r);if(!b||k>b.k)b={r,pc,k,n};});return b;}\r\nfunction veDt(lay,nhan,ymax){\r\n const W=760,H=280,P={l:52,r:16,t:18,b:36};\r\n const rs=D.map(d=>d[0]), xmin=Math.max(400,Math.min(...rs)-100), xmax=Math.max(...rs)+100;\r\n const X=v=>P.l+(v-xmin)/(xmax-xmin)*(W-P.l-P.r), Y=v=>H-P.b-v/ymax*(H-P.t-P.b);\r\n let s='<svg viewBox=\"0 0 '+W+' '+H+'\">';\r\n for(let i=0;i<=4;i++){const v=ymax*i/4,y=Y(v);\r\n  s+='<line class=\"luoin\" x1=\"'+P.l+'\" y1=\"'+y+'\" x2=\"'+(W-P.r)+'\" y2=\"'+y+'\"/>'\r\n   +'<text x=\"'+(P.l-6)+'\" y=\"'+(y+3.5)+'\" text-anchor=\"end\">'+Math.round(v)+'</text>';}\r\n for(let r=Math.ceil(xmin/300)*300;r<=xmax;r+=300){\r\n  s+='<line class=\"luoin\" x1=\"'+X(r)+'\" y1=\"'+P.t+'\" x2=\"'+X(r)+'\" y2=\"'+(H-P.b)+'\"/>'\r\n   +'<text x=\"'+X(r)+'\" y=\"'+(H-P.b+15)+'\" text-anchor=\"middle\">'+r+'</text>';}\r\n s+='<line class=\"truc\" x1=\"'+P.l+'\" y1=\"'+(H-P.b)+'\" x2=\"'+(W-P.r)+'\" y2=\"'+(H-P.b)+'\"/>'\r\n  +'<text x=\"'+P.l+'\" y=\"'+(P.t-5)+'\">'+nhan+'</text>'\r\n  +'<text x=\"'+(W-P.r)+'\" y=\"'+(H-P.b+30)+'\" text-anchor=\"end\">Vòng quay (v/p)</text>';\r\n const du=D.filter(d=>d[1]>=NGUONG), it=D.filter(d=>d[1]<NGUONG);\r\n if(du.length>1)s+='<polyline points=\"'+du.map(([r,n,pc])=>X(r)+','+Y(lay(pc,r))).join(' ')\r\n  +'\" fill=\"none\" stroke=\"#0D5F7A\" stroke-width=\"2.4\" stroke-linejoin=\"round\"/>';\r\n du.forEach(([r,n,pc])=>{s+='<circle cx=\"'+X(r)+'\" cy=\"'+Y(lay(pc,r))+'\" r=\"3.4\" fill=\"#0D5F7A\"><title>'\r\n  +r+' v/p · '+n+' mẫu</title></circle>';});\r\n it.forEach(([r,n,pc])=>{s+='<circle cx=\"'+X(r)+'\" cy=\"'+Y(lay(pc,r))+'\" r=\"2.8\" fill=\"none\" stroke=\"#0D5F7A\" stroke-width=\"1.2\" stroke-dasharray=\"1.5 1.5\"><title>'\r\n  +r+' v/p · chỉ '+n+' mẫu</title></circle>';});\r\n return s+'</svg>';\r\n}\r\nfunction bang(){\r\n let h='<table><thead><tr><th>v/p</th><th>mô-men N·m</th><th>công suất kW</th><th>hp</th><th>mẫu</th></tr></thead><tbody>';\r\n D.forEach(([r,n,pc])=>{h+='<tr class=\"'+(n<NGUONG?'it':'')+'\"><td>'+r+'</td><td>'+so(nm(pc),0)\r\n  +'</td><td>'+so(kw(pc,r),1)+'</td><td>'+so(hp(pc,r),0)+'</td><td>'+n+'</td></tr>';});\r\n return h+'</tbody></table>';\r\n}\r\nfunction ve(){\r\n const d=dinh();\r\n let h='<div class=\"dau\"><div><h1>Đường công suất — đo từ ECM</h1><div class=\"may\">'+(MAY||VIN||'?')\r\n  +'</div><div style=\"font-size:12.5px;opacity:.8;margin-top:3px\">mô-men tham chiếu '+TREF+' N·m</div></div>'\r\n  +'<div class=\"r\">'+PHIEN+'</div></div><div class=\"than\">';\r\n h+='<div class=\"canh\"><b>Đây không phải bệ thử.</b> Số đo là cái ECM tự khai, dùng để so '\r\n  +'trước/sau trên cùng một máy. Mốc tô vàng là mốc <b>chưa đủ mẫu</b> (dưới '+NGUONG\r\n  +' khung, chưa tới 2 giây) — không dùng để kết luận.</div>';\r\n if(d){h+='<div class=\"the\">'\r\n  +'<div><div class=\"lb\">Công suất đỉnh</div><div class=\"v\">'+so(d.k,1)+' <small>kW</small></div>'\r\n  +'<div class=\"g\">'+so(hp(d.pc,d.r),0)+' hp @ '+d.r+' v/p · '+d.n+' mẫu</div></div>'\r\n  +'<div><div class=\"lb\">Mô-men tại đỉnh</div><div class=\"v\">'+so(nm(d.pc),0)+' <small>N·m</small></div>'\r\n  +'<div class=\"g\">'+so(d.pc,0)+'% × '+TREF+' N·m</div></div></div>';}\r\n else h+='<div class=\"ghi\">Chưa có mốc nào đủ mẫu — phiên này chưa có đoạn kéo tải giữ đều.</div>';\r\n h+='<div class=\"khung\"><h3>Công suất — kW</h3>'+veDt(kw,'kW',Math.max(50,Math.ceil((d?d.k:50)*1.25/25)*25))+'</div>';\r\n h+='<div class=\"khung\"><h3>Mô-men — N·m</h3>'+veDt(nm,'N·m',Math.max(200,Math.ceil(nm(Math.max(...D.map(x=>x[2])))*1.2/100)*100))+'</div>';\r\n h+=bang();\r\n h+='<div class=\"ghi\"><b>Số này ở đâu ra.</b> Mô-men = SPN 513 (mô-men thực %) × mô-men tham chiếu SPN 544 = '\r\n  +TREF+' N·m (PGN 65251 của chính máy này). Công suất = mô-men × vòng quay ÷ 9549. Mỗi mốc 100 v/p lấy giá trị lớn nhất trong phiên.</div>';\r\n document.getElementById('to').innerHTML=h+'</div>';\r\n}\r\nve();\r\n</script></body></html>";

        /// <summary>Nhận mô-men tham chiếu (SPN 544, N·m) lúc bắt đầu ghi.</summary>
        public void SetReferenceTorque(double referenceTorque)
        {
            lock (_khoa)
            {
                _tref = referenceTorque;
            }
        }
        public double Tref
        {
            get
            {
                // A double read or write is not guaranteed atomic in C#, so both the getter and
                // SetReferenceTorque go through the same lock.
                lock (_khoa)
                {
                    return _tref;
                }
            }
        }

        /// <summary>Ghi một mẫu. rpm là vòng quay, percentTorque là % mô-men thực (SPN 513).</summary>
        public void AddSample(double rpm, double percentTorque)
        {
            // The RPM_MIN test runs before rounding, so 499 is dropped while 500 to 549 lands in
            // the 500 bucket. Zero or negative torque never creates a bucket, so every stored
            // MaxPc is above zero.
            if (percentTorque <= 0 || rpm < RPM_MIN)
            {
                return;
            }
            // Math.Round rounds halves to even, so 1450 becomes 1400 but 1550 becomes 1600. 1449
            // goes to 1400 and 1451 goes to 1500.
            int bucketRpm = (int)(Math.Round(rpm / 100.0) * 100);   // gom về mốc 100
            lock (_khoa)
            {
                RpmBucket bucket;
                if (!this._moc.TryGetValue(bucketRpm, out bucket))
                {
                    bucket = new RpmBucket { Rpm = bucketRpm };
                    this._moc[bucketRpm] = bucket;
                }
                // SampleCount counts every accepted sample, while MaxPc keeps only the largest, so
                // a bucket reports its maximum, not an average.
                bucket.SampleCount++;
                if (percentTorque > bucket.MaxPc)
                {
                    bucket.MaxPc = percentTorque;
                }
            }
        }

        /// <summary>Các mốc, theo vòng quay tăng dần.</summary>
        public List<RpmBucket> GetBuckets()
        {
            lock (_khoa)
            {
                List<RpmBucket> result = new List<RpmBucket>();
                foreach (RpmBucket bucket in _moc.Values)
                {
                    // Copies are returned so callers can read them without the lock while
                    // AddSample keeps updating the originals.
                    result.Add(new RpmBucket { Rpm = bucket.Rpm, SampleCount = bucket.SampleCount, MaxPc = bucket.MaxPc });
                }
                // Dictionary order is not defined. FindPeak's tie rule and the order of the data
                // array both rely on this sort.
                result.Sort((x, y) => x.Rpm.CompareTo(y.Rpm));
                return result;
            }
        }

        /// <summary>% mô-men → N·m, theo mô-men tham chiếu (544).</summary>
        public double TorqueFromPercent(double percentTorque)
        {
            // Tref is read on every call, so results follow the latest SetReferenceTorque. While
            // Tref is still 0, every torque and power value comes out 0.
            return percentTorque * Tref / 100.0;
        }

        /// <summary>% mô-men + vòng quay → kW.</summary>
        public double ComputePowerKw(double percentTorque, double rpm)
        {
            // 9549 is 60000 / 2π rounded, and turns N·m × rpm into kW. Example: 80 % with Tref
            // 2000 is 1600 N·m, and at 1400 rpm that gives 1600 × 1400 / 9549 ≈ 234.6 kW.
            return TorqueFromPercent(percentTorque) * rpm / 9549.0;
        }

        /// <summary>Mốc có công suất cao nhất, CHỈ tính những mốc đủ mẫu.</summary>
        public RpmBucket FindPeak()
        {
            RpmBucket peak = null;
            double peakKw = 0;
            foreach (RpmBucket bucket in GetBuckets())
            {
                if (bucket.SampleCount < NGUONG_MAU)
                {
                    continue;
                }
                double kw = ComputePowerKw(bucket.MaxPc, bucket.Rpm);
                // Buckets come in ascending rpm and the test is strictly greater, so on a tie the
                // lower rpm stays the peak. Returns null when no bucket reaches NGUONG_MAU. The
                // result is a copy, not a stored bucket.
                if (peak == null || kw > peakKw)
                {
                    peak = bucket;
                    peakKw = kw;
                }
            }
            return peak;
        }

        /// <summary>
        /// Ghi file HTML vào thư mục folder.
        /// Trả đường dẫn file, hoặc null nếu chưa có gì để vẽ.
        /// </summary>
        public string ExportHtml(string folder, string machine, string vin, string session)
        {
            // Returns null when nothing was recorded or the reference torque is not yet known
            // (zero or negative), since every N·m and kW value scales with it.
            if (GetBuckets().Count == 0 || Tref <= 0)
            {
                return null;
            }
            string data = ToJsonArray();
            // Tref is formatted with the invariant culture, so its decimal separator is a dot
            // whatever the user's culture.
            string html = Resources.UiText.pe().Replace(Resources.UiText.pF(), Tref.ToString(Resources.UiText.nP(), CultureInfo.InvariantCulture)).Replace(Resources.UiText.pf(), HtmlEscape(machine)).Replace(Resources.UiText.pG(), HtmlEscape(vin)).Replace(Resources.UiText.pg(), HtmlEscape(session)).Replace(Resources.UiText.pH(), data);
            if (Localization.Bilingual)
            {
                html = TranslateHtml(html);
            }
            string path = Path.Combine(folder, Resources.UiText.ph());
            // The true flag writes a UTF-8 byte order mark. File.WriteAllText replaces any file
            // already at that path.
            File.WriteAllText(path, html, new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Mảng mốc dạng JS: [[rpm, n, pc],…]. KHÔNG nhét TREF ở đây — TREF được thay riêng vào trang.
        /// </summary>
        public string ToJsonArray()
        {
            List<RpmBucket> moc = GetBuckets();
            StringBuilder sb = new StringBuilder(Resources.UiText.HP());
            for (int i = 0; i < moc.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                // The invariant culture keeps MaxPc with a dot, so the comma stays the only
                // separator between values. Each entry is rpm, sample count, max percent, in that
                // order.
                sb.Append('[').Append(moc[i].Rpm).Append(',').Append(moc[i].SampleCount).Append(',').Append(moc[i].MaxPc.ToString(Resources.UiText.oF(), CultureInfo.InvariantCulture)).Append(']');
            }
            // With no buckets, only the prefix and this closing bracket are written.
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Thay các cụm chữ trong trang theo bảng; nếu sau đó vẫn còn ký tự có dấu thì ghi log.
        /// </summary>
        private static string TranslateHtml(string html)
        {
            string[,] pairs = new string[,]
            {
                { Resources.UiText.pI(), Resources.UiText.pi() }, { Resources.UiText.pJ(), Resources.UiText.pj() }, { Resources.UiText.pK(), Resources.UiText.pk() }, { Resources.UiText.pL(), Resources.UiText.pl() },
                { Resources.UiText.pM(), Resources.UiText.pm() }, { Resources.UiText.pN(), Resources.UiText.pn() }, { Resources.UiText.pO(), Resources.UiText.po() }, { Resources.UiText.pP(), Resources.UiText.pp() },
                { Resources.UiText.pQ(), Resources.UiText.pq() }, { Resources.UiText.pR(), Resources.UiText.pr() }, { Resources.UiText.pS(), Resources.UiText.ps() }, { Resources.UiText.pT(), Resources.UiText.pt() },
                { Resources.UiText.pU(), Resources.UiText.pu() }, { Resources.UiText.pV(), Resources.UiText.pv() }, { Resources.UiText.pW(), Resources.UiText.pw() }, { Resources.UiText.pX(), Resources.UiText.px() },
                { Resources.UiText.pY(), Resources.UiText.py() }, { Resources.UiText.pZ(), Resources.UiText.pz() }, { Resources.UiText.QA(), Resources.UiText.Qa() }, { Resources.UiText.QB(), Resources.UiText.Empty2() },
            };
            int i;
            // Pairs are applied one after another over the whole page, so a later key can match
            // text produced by an earlier replacement. Their order matters.
            for (i = 0; i < pairs.GetLength(0); i++)
            {
                html = html.Replace(pairs[i, 0], pairs[i, 1]);
            }
            string text = html;
            for (int j = 0; j < text.Length; j++)
            {
                char c = text[j];
                // còn chữ có dấu (ngoài ×, ÷, ·) thì báo
                if (c >= 192 && c <= 7929 && c != 215 && c != 247 && c != 183)
                {
                    AdapterTools.Log(Resources.UiText.Qb());
                    // Logs at most once. The page is returned either way.
                    break;
                }
            }
            return html;
        }

        /// <summary>Thay các ký tự đặc biệt trước khi nhúng vào HTML; null thì trả chuỗi mặc định.</summary>
        private static string HtmlEscape(string value)
        {
            if (value == null)
            {
                return Resources.UiText.Empty2();
            }
            // Each Replace works on the output of the one before, so reordering them can escape an
            // already escaped sequence a second time.
            return value.Replace(Resources.UiText.Ls(), Resources.UiText.QC()).Replace(Resources.UiText.Qc(), Resources.UiText.QD()).Replace(Resources.UiText.Qd(), Resources.UiText.QE()).Replace(Resources.UiText.Qe(), Resources.UiText.QF()).Replace(Resources.UiText.ai(), Resources.UiText.Qf());
        }
    }
}
