using System.Collections.Generic;
using System.IO;
using App.Session;
using FlashTool;
using Xunit;
using UiText = Resources.UiText;

namespace Diagnostics.Tests
{
    public class SessionDataTests
    {
        [Fact]
        public void RunnerPassesStepOnlyAfterHoldAndWaitsForClear()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"name\":\"t\",\"steps\":[" +
                "{\"name\":\"idle\",\"hold\":2,\"wait\":[{\"signal\":\"" + UiText.Ni() + "\",\"op\":\">=\",\"value\":600}," +
                "{\"signal\":\"nosuch\",\"op\":\">=\",\"value\":1}],\"measure\":[{\"signal\":\"" + UiText.Ni() + "\",\"min\":600,\"max\":900}]}," +
                "{\"name\":\"end\",\"hold\":0,\"clearsOnEnd\":true,\"mode\":\"road\"}]}");
            Sequence seq = Sequence.Load(path).FilterForMode(false);
            File.Delete(path);
            Assert.Single(seq.CanhBaoNap);      // the unknown signal is reported and left out
            Assert.Single(seq.Buoc);            // the road-only step is not in the shop test

            var runner = new SequenceRunner(Sequence.Load(WriteTwoSteps()).FilterForMode(true));
            var gt = new Dictionary<string, double> { [UiText.Ni()] = 700 };
            runner.Update(0, gt);
            runner.Update(1, gt);
            gt[UiText.Ni()] = 500;              // condition broken: no time counts
            runner.Update(5, gt);
            Assert.Equal(1, runner.BuocHienTai.TichGiay);
            gt[UiText.Ni()] = 800;
            runner.Update(6, gt);
            Assert.Equal(StepState.Dat, runner.Script.Buoc[0].State);
            Assert.Equal(1, runner.Script.Buoc[0].Kiem[0].Evaluate());
            runner.Update(7, gt);               // clearing step: holds nothing, asks for the clear
            Assert.True(runner.CanKhoiDongXoa && runner.DangXoa && !runner.Xong);
            runner.Update(8, gt);
            Assert.False(runner.Xong);
            runner.CompleteClear(9, "ok");
            Assert.True(runner.Xong);
            Assert.Equal(2, runner.PassedCount());
        }

        private static string WriteTwoSteps()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"steps\":[{\"name\":\"idle\",\"hold\":2,\"wait\":[{\"signal\":\"" + UiText.Ni() + "\",\"op\":\">=\",\"value\":600}]," +
                "\"measure\":[{\"signal\":\"" + UiText.Ni() + "\",\"min\":600,\"max\":900}]},{\"name\":\"end\",\"clearsOnEnd\":true}]}");
            return path;
        }

        [Fact]
        public void VinDecodesModelYearAndRejectsBadCheckDigit()
        {
            Assert.Equal("2019", VinDecoder.Decode("1M8GDM9AXKP042788").Year);
            Assert.Null(VinDecoder.Decode("1M8GDM9A1KP042788"));
            Assert.Null(VinDecoder.Decode("1M8GDM9AXKP04278"));
        }

        [Fact]
        public void UnitsConvertOnlyForTheUsDisplay()
        {
            Assert.Equal(100, UnitConverter.ConvertUnit(100, UiText.QQ()));
            UnitConverter.IsMetric = true;
            try
            {
                Assert.Equal(14.50, UnitConverter.ConvertUnit(100, UiText.QQ()), 2);
                Assert.Equal(212, UnitConverter.ConvertUnit(100, UiText.WG()), 6);
                Assert.Equal(UiText.aIi(), UnitConverter.NormalizeUnit(UiText.Qm()));
                Assert.Equal(7, UnitConverter.ConvertUnit(7, UiText.an()));
            }
            finally { UnitConverter.IsMetric = false; }
        }
    }
}
