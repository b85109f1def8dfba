/*
 * Builds fixed lookup tables once, when the class is first used. ParameterGroups maps an integer
 * group key to SignalDefinition entries (aliased Pgn). Bit maps a key to BitField entries that
 * each pick a few bits out of one byte and give one text per possible value. ParameterNames lists
 * display texts from the same UiText calls. Some keys, such as 65265 and 61441, appear in both
 * dictionaries, so one key can carry numeric and bit entries; others, such as 64892, appear only
 * in Bit. Static fields initialize in textual order, so the shared text arrays must stay above
 * Bit.
 */
using System.Collections.Generic;
using Bit = FlashTool.ParameterTables.BitField;
using Pgn = FlashTool.SignalDefinition;
using UiText = Resources.UiText;

namespace FlashTool
{
    /// <summary>
    /// Being static, the class is never instantiated. Its type initializer runs every static field
    /// initializer below, top to bottom, before the first static field is read. If any of them
    /// throws, for example a UiText call or a repeated dictionary key, the runtime wraps it in a
    /// TypeInitializationException and every later access to the class fails the same way. Readonly
    /// on the public fields guards only the references, so dictionary contents and array elements
    /// stay writable by any caller.
    /// </summary>
    internal static class ParameterTables
    {
        #region Data Definitions
        
        /// <summary>
        /// As a const, the value 3 is compiled into every place that reads it, including other
        /// assemblies, so changing it means rebuilding those callers. Reading it does not run the
        /// type initializer. Three is also the last index of the four-text arrays passed to two-bit
        /// fields, such as TAT_BAT.
        /// </summary>
        public const int KHONG_CO = 3;

        /// <summary>
        /// Each key maps to its SignalDefinition entries, listed in no fixed order of the third
        /// argument (65271 gives 2, 4, 0, 1, 6), so code needing them sorted must sort them itself.
        /// The first argument is not unique: 0 occurs several times, three of them under 65249.
        /// Among entries whose fourth argument is 1, the last argument often equals 250 times the
        /// fifth plus the sixth: 0.4 × 250 + 0 = 100 and 1 × 250 − 125 = 125. The collection
        /// initializer calls Add, so a repeated key throws during type initialization.
        /// </summary>
        public static readonly Dictionary<int, Pgn[]> ParameterGroups = new Dictionary<int, Pgn[]>
        {
            { 61444, new Pgn[] { new Pgn(513,UiText.QG(),2,1,1,-125,UiText.an(),-125,125), new Pgn(190,UiText.Ni(),3,2,0.125,0,UiText.Qg(),0,3200), new Pgn(512,UiText.QH(),1,1,1,-125,UiText.an(),-125,125), new Pgn(2432,UiText.Qh(),7,1,1,-125,UiText.an(),-125,125) } },
            { 61443, new Pgn[] { new Pgn(91,UiText.QI(),1,1,0.4,0,UiText.an(),0,100), new Pgn(92,UiText.Qi(),2,1,1,0,UiText.an(),0,125), new Pgn(29,UiText.QJ(),4,1,0.4,0,UiText.an(),0,100), new Pgn(3357,UiText.Qj(),6,1,0.4,0,UiText.an(),0,100) } },
            { 65247, new Pgn[] { new Pgn(514,UiText.QK(),0,1,1,-125,UiText.an(),-125,125), new Pgn(2978,UiText.Qk(),4,1,1,-125,UiText.an(),-125,125), new Pgn(3236,UiText.QL(),5,2,0.2,0,UiText.Ql(),0,12851) } },
            { 65262, new Pgn[] { new Pgn(110,UiText.QM(),0,1,1,-40,UiText.Qm(),-40,150), new Pgn(174,UiText.QN(),1,1,1,-40,UiText.Qm(),-40,150), new Pgn(175,UiText.Qn(),2,2,0.03125,-273,UiText.Qm(),-40,180), new Pgn(176,UiText.QO(),4,2,0.03125,-273,UiText.Qm(),-40,180), new Pgn(52,UiText.Qo(),6,1,1,-40,UiText.Qm(),-40,150), new Pgn(1134,UiText.QP(),7,1,0.4,0,UiText.an(),0,100) } },
            { 65263, new Pgn[] { new Pgn(94,UiText.Qp(),0,1,4,0,UiText.QQ(),0,1000), new Pgn(22,UiText.Qq(),1,1,0.05,0,UiText.QQ(),0,12.5), new Pgn(98,UiText.QR(),2,1,0.4,0,UiText.an(),0,100), new Pgn(100,UiText.Qr(),3,1,4,0,UiText.QQ(),0,1000), new Pgn(101,UiText.QS(),4,2,0.0078125,-250,UiText.QQ(),-30,30), new Pgn(109,UiText.Qs(),6,1,2,0,UiText.QQ(),0,500), new Pgn(111,UiText.QT(),7,1,0.4,0,UiText.an(),0,100) } },
            { 65270, new Pgn[] { new Pgn(81,UiText.Qt(),0,1,0.5,0,UiText.QQ(),0,125), new Pgn(102,UiText.QU(),1,1,2,0,UiText.QQ(),0,500), new Pgn(105,UiText.Qu(),2,1,1,-40,UiText.Qm(),-40,200), new Pgn(106,UiText.QV(),3,1,2,0,UiText.QQ(),0,500), new Pgn(107,UiText.Qv(),4,1,0.05,0,UiText.QQ(),0,12), new Pgn(173,UiText.QW(),5,2,0.03125,-273,UiText.Qm(),-40,1e3), new Pgn(112,UiText.Qw(),7,1,0.5,0,UiText.QQ(),0,125) } },
            { 65269, new Pgn[] { new Pgn(108,UiText.QX(),0,1,0.5,0,UiText.QQ(),60,110), new Pgn(171,UiText.Qx(),3,2,0.03125,-273,UiText.Qm(),-50,70) } },
            { 65271, new Pgn[] { new Pgn(167,UiText.QY(),2,2,0.05,0,UiText.Qy(),0,32), new Pgn(168,UiText.QZ(),4,2,0.05,0,UiText.Qy(),0,32), new Pgn(114,UiText.Qz(),0,1,1,-125,UiText.iA(),-125,125), new Pgn(115,UiText.qA(),1,1,1,0,UiText.iA(),0,250), new Pgn(158,UiText.qa(),6,2,0.05,0,UiText.Qy(),0,32) } },
            { 65266, new Pgn[] { new Pgn(183,UiText.qB(),0,2,0.05,0,UiText.qb(),0,300), new Pgn(184,UiText.qC(),2,2,0.001953125,0,UiText.qc(),0,100), new Pgn(185,UiText.NC(),4,2,0.001953125,0,UiText.qc(),0,100), new Pgn(51,UiText.qD(),6,1,0.4,0,UiText.an(),0,100) } },
            { 65265, new Pgn[] { new Pgn(84,UiText.qd(),1,2,0.00390625,0,UiText.qE(),0,160), new Pgn(86,UiText.qe(),5,1,1,0,UiText.qE(),0,160) } },
            { 65245, new Pgn[] { new Pgn(103,UiText.qF(),1,2,4,0,UiText.Qg(),0,300000), new Pgn(104,UiText.qf(),0,1,4,0,UiText.QQ(),0,1000) } },
            { 64916, new Pgn[] { new Pgn(27,UiText.qG(),0,2,0.0025,0,UiText.an(),0,161) } },
            { 65174, new Pgn[] { new Pgn(1188,UiText.qg(),0,1,0.4,0,UiText.an(),0,100) } },
            { 64931, new Pgn[] { new Pgn(641,UiText.qH(),2,1,0.4,0,UiText.an(),0,100) } },
            { 64981, new Pgn[] { new Pgn(2795,UiText.qh(),7,1,0.4,0,UiText.an(),0,100), new Pgn(2789,UiText.qI(),0,2,0.03125,-273,UiText.Qm(),-40,1000), new Pgn(2790,UiText.qi(),2,2,0.03125,-273,UiText.Qm(),-40,1000), new Pgn(2791,UiText.qJ(),4,2,0.0025,0,UiText.an(),0,161) } },
            { 64946, new Pgn[] { new Pgn(3251,UiText.qj(),4,2,0.1,0,UiText.QQ(),0,6425), new Pgn(3249,UiText.qK(),0,2,0.03125,-273,UiText.Qm(),-40,1000), new Pgn(3250,UiText.qk(),2,2,0.03125,-273,UiText.Qm(),-40,1000) } },
            { 65243, new Pgn[] { new Pgn(157,UiText.qL(),2,2,0.00390625,0,UiText.ql(),0,251), new Pgn(164,UiText.qM(),0,2,0.00390625,0,UiText.ql(),0,251), new Pgn(156,UiText.qm(),4,2,0.00390625,0,UiText.ql(),0,251), new Pgn(1349,UiText.qN(),6,2,0.00390625,0,UiText.ql(),0,251) } },
            { 65253, new Pgn[] { new Pgn(247,UiText.Na(),0,4,0.05,0,UiText.qn(),0,200000) } },
            { 65257, new Pgn[] { new Pgn(250,UiText.qO(),4,4,0.5,0,UiText.qo(),0,3e6), new Pgn(182,UiText.qP(),0,4,0.5,0,UiText.qo(),0,3e6) } },
            { 65244, new Pgn[] { new Pgn(236,UiText.qp(),0,4,0.5,0,UiText.qo(),0,3e6), new Pgn(235,UiText.qQ(),4,4,0.05,0,UiText.qn(),0,200000) } },
            { 65248, new Pgn[] { new Pgn(244,UiText.qq(),0,4,0.125,0,UiText.qR(),0,2e6), new Pgn(245,UiText.NB(),4,4,0.125,0,UiText.qR(),0,1e7) } },
            { 65261, new Pgn[] { new Pgn(74,UiText.qr(),0,1,1,0,UiText.qE(),0,250), new Pgn(87,UiText.qS(),1,1,1,0,UiText.qE(),0,250), new Pgn(88,UiText.qs(),2,1,1,0,UiText.qE(),0,250) } },
            { 65217, new Pgn[] { new Pgn(917,UiText.qT(),0,4,0.005,0,UiText.qR(),0,2e7) } },
            { 65276, new Pgn[] { new Pgn(96,UiText.qt(),1,1,0.4,0,UiText.an(),0,100), new Pgn(95,UiText.qU(),2,1,2,0,UiText.QQ(),0,500), new Pgn(99,UiText.qu(),3,1,0.5,0,UiText.QQ(),0,125), new Pgn(38,UiText.qV(),6,1,0.4,0,UiText.an(),0,100) } },
            { 65213, new Pgn[] { new Pgn(975,UiText.qv(),0,1,0.4,0,UiText.an(),0,100), new Pgn(1639,UiText.qW(),2,2,0.125,0,UiText.Qg(),0,5000) } },
            { 65198, new Pgn[] { new Pgn(1087,UiText.qw(),2,1,8,0,UiText.QQ(),0,1000), new Pgn(1088,UiText.qX(),3,1,8,0,UiText.QQ(),0,1000) } },
            { 65272, new Pgn[] { new Pgn(177,UiText.qx(),4,2,0.03125,-273,UiText.Qm(),-40,200), new Pgn(123,UiText.qY(),0,1,16,0,UiText.QQ(),0,4000), new Pgn(124,UiText.qy(),1,1,0.4,0,UiText.an(),0,100), new Pgn(126,UiText.qZ(),2,1,2,0,UiText.QQ(),0,500), new Pgn(127,UiText.qz(),3,1,16,0,UiText.QQ(),0,4000) } },
            { 65216, new Pgn[] { new Pgn(914,UiText.RA(),1,2,5,-160635,UiText.qR(),-160635,1e6), new Pgn(916,UiText.Ra(),6,2,1,-32127,UiText.qn(),-32127,32128) } },
            { 65251, new Pgn[] { new Pgn(188,UiText.RB(),0,2,0.125,0,UiText.Qg(),0,3200), new Pgn(532,UiText.Rb(),15,2,0.125,0,UiText.Qg(),0,4000), new Pgn(544,UiText.NA(),19,2,1,0,UiText.RC(),0,32000), new Pgn(528,UiText.Rc(),3,2,0.125,0,UiText.Qg(),0,4000) } },
            { 61454, new Pgn[] { new Pgn(3216,UiText.RD(),0,2,0.05,-200,UiText.Rd(),-200,3000) } },
            { 61455, new Pgn[] { new Pgn(3226,UiText.RE(),0,2,0.05,-200,UiText.Rd(),-200,3000) } },
            { 65110, new Pgn[] { new Pgn(1761,UiText.Re(),0,1,0.4,0,UiText.an(),0,100), new Pgn(3031,UiText.RF(),1,1,1,-40,UiText.Qm(),-40,210), new Pgn(3517,UiText.Rf(),2,2,0.1,0,UiText.RG(),0,6425), new Pgn(3363,UiText.Rg(),6,1,0.4,0,UiText.an(),0,100) } },
            { 64830, new Pgn[] { new Pgn(4360,UiText.RH(),0,2,0.03125,-273,UiText.Qm(),-40,1000), new Pgn(4363,UiText.Rh(),3,2,0.03125,-273,UiText.Qm(),-40,1000) } },
            { 61450, new Pgn[] { new Pgn(2659,UiText.RI(),0,2,0.05,0,UiText.Ql(),0,3000), new Pgn(132,UiText.Ri(),2,2,0.05,0,UiText.Ql(),0,3000) } },
            { 61440, new Pgn[] { new Pgn(520,UiText.RJ(),1,1,1,-125,UiText.an(),-125,125), new Pgn(1085,UiText.Rj(),2,1,1,-125,UiText.an(),-125,125), new Pgn(1717,UiText.RK(),7,1,1,-125,UiText.an(),-125,125) } },
            { 61442, new Pgn[] { new Pgn(161,UiText.Rk(),5,2,0.125,0,UiText.Qg(),0,4000), new Pgn(191,UiText.RL(),1,2,0.125,0,UiText.Qg(),0,4000), new Pgn(522,UiText.Rl(),3,1,0.4,0,UiText.an(),0,100) } },
            { 61445, new Pgn[] { new Pgn(523,UiText.RM(),3,1,1,-125,UiText.Rm(),-20,20), new Pgn(524,UiText.RN(),0,1,1,-125,UiText.Rm(),-20,20), new Pgn(526,UiText.Rn(),1,2,0.001,0,UiText.RO(),0,64) } },
            { 61452, new Pgn[] { new Pgn(0,UiText.Ro(),2,2,0.125,0,UiText.Qg(),0,4000) } },
            { 61441, new Pgn[] { new Pgn(973,UiText.RP(),4,1,0.4,0,UiText.an(),0,100) } },
            { 65215, new Pgn[] { new Pgn(904,UiText.Rp(),0,2,0.00390625,0,UiText.qE(),0,160), new Pgn(905,UiText.RQ(),2,1,0.0625,-7.8125,UiText.qE(),-8,8), new Pgn(906,UiText.Rq(),3,1,0.0625,-7.8125,UiText.qE(),-8,8), new Pgn(907,UiText.RR(),4,1,0.0625,-7.8125,UiText.qE(),-8,8), new Pgn(908,UiText.Rr(),5,1,0.0625,-7.8125,UiText.qE(),-8,8), new Pgn(909,UiText.RS(),6,1,0.0625,-7.8125,UiText.qE(),-8,8), new Pgn(910,UiText.Rs(),7,1,0.0625,-7.8125,UiText.qE(),-8,8) } },
            { 65249, new Pgn[] { new Pgn(0,UiText.RT(),4,1,1,-125,UiText.an(),-125,0), new Pgn(0,UiText.Rt(),5,2,0.125,0,UiText.Qg(),0,4000), new Pgn(0,UiText.RU(),7,1,1,-125,UiText.an(),-125,0), new Pgn(556,UiText.Ru(),16,2,1,0,UiText.RC(),0,10000) } },
            { 64948, new Pgn[] { new Pgn(3241,UiText.RV(),0,2,0.03125,-273,UiText.Qm(),-40,1000), new Pgn(3242,UiText.Rv(),2,2,0.03125,-273,UiText.Qm(),-40,1000) } },
            { 64800, new Pgn[] { new Pgn(4765,UiText.RW(),0,2,0.03125,-273,UiText.Qm(),-40,1000), new Pgn(4766,UiText.Rw(),2,2,0.03125,-273,UiText.Qm(),-40,1000), new Pgn(4767,UiText.RX(),4,2,0.1,0,UiText.QQ(),0,6425) } },
            { 64947, new Pgn[] { new Pgn(3246,UiText.Rx(),2,2,0.03125,-273,UiText.Qm(),-40,1000), new Pgn(3245,UiText.RY(),0,2,0.03125,-273,UiText.Qm(),-40,1000) } },
            { 64891, new Pgn[] { new Pgn(3719,UiText.Ry(),0,1,1,0,UiText.an(),0,250), new Pgn(3720,UiText.RZ(),1,1,1,0,UiText.an(),0,250), new Pgn(3721,UiText.Rz(),2,4,1,0,UiText.rA(),0,4000000000) } },
            { 64923, new Pgn[] { new Pgn(3516,UiText.ra(),1,1,0.25,0,UiText.an(),0,62.5), new Pgn(3515,UiText.rB(),0,1,1,-40,UiText.Qm(),-40,210), new Pgn(3518,UiText.rb(),2,1,5,0,UiText.rC(),0,1250) } },
            { 64662, new Pgn[] { new Pgn(6384,UiText.rc(),0,2,0.125,0,UiText.QQ(),0,700) } },
            { 65170, new Pgn[] { new Pgn(1209,UiText.rD(),1,2,0.0078125,-250,UiText.QQ(),-250,262), new Pgn(1242,UiText.rd(),6,2,0.5,0,UiText.rE(),0,1000), new Pgn(1208,UiText.re(),0,1,4,0,UiText.QQ(),0,1000) } },
            { 64777, new Pgn[] { new Pgn(0,UiText.rF(),0,4,0.001,0,UiText.qo(),0,4.2e6), new Pgn(0,UiText.rf(),4,4,0.001,0,UiText.qo(),0,4.2e6) } },
            { 65177, new Pgn[] { new Pgn(1176,UiText.rG(),0,2,0.0078125,-250,UiText.QQ(),50,120) } },
            { 65134, new Pgn[] { new Pgn(1592,UiText.rg(),0,2,0.00390625,0,UiText.qE(),0,250), new Pgn(1593,UiText.rH(),2,2,0.00390625,0,UiText.qE(),0,250), new Pgn(1594,UiText.rh(),4,2,0.00390625,0,UiText.qE(),0,250), new Pgn(1595,UiText.rI(),6,2,0.00390625,0,UiText.qE(),0,250) } },
            { 65274, new Pgn[] { new Pgn(116,UiText.ri(),0,1,4,0,UiText.QQ(),0,1000), new Pgn(117,UiText.rJ(),1,1,4,0,UiText.QQ(),0,1000), new Pgn(118,UiText.rj(),2,1,4,0,UiText.QQ(),0,1000) } },
            { 61449, new Pgn[] { new Pgn(1807,UiText.rK(),0,2,0.0559524,-1797.6,UiText.rk(),-1800,1800), new Pgn(1808,UiText.rL(),3,2,0.00699406,-224.6,UiText.rl(),-230,230), new Pgn(1809,UiText.rM(),5,2,0.00048828125,-15.687,UiText.rm(),-16,16), new Pgn(1810,UiText.rN(),7,1,0.1,-12.5,UiText.rm(),-13,13) } },
            { 65256, new Pgn[] { new Pgn(165,UiText.rn(),0,2,0.0078125,0,UiText.rk(),0,360), new Pgn(517,UiText.rO(),2,2,0.00390625,0,UiText.qE(),0,250), new Pgn(583,UiText.ro(),4,2,0.0078125,-200,UiText.rk(),-90,90), new Pgn(580,UiText.rP(),6,2,0.125,-2500,UiText.rp(),-500,6000) } },
            { 65214, new Pgn[] { new Pgn(166,UiText.rQ(),0,2,0.5,0,UiText.rE(),0,2000), new Pgn(189,UiText.rq(),2,2,0.125,0,UiText.Qg(),0,4000) } },
            { 65230, new Pgn[] { new Pgn(1218,UiText.rR(),0,1,1,0,UiText.Empty2(),0,250), new Pgn(1219,UiText.rr(),1,1,1,0,UiText.Empty2(),0,250), new Pgn(1220,UiText.rS(),2,1,1,0,UiText.Empty2(),0,250) } },
            { 64952, new Pgn[] { new Pgn(3301,UiText.rs(),0,2,1,0,UiText.rA(),0,64255), new Pgn(3302,UiText.rT(),2,1,1,0,UiText.Empty2(),0,250) } },
            { 64878, new Pgn[] { new Pgn(3826,UiText.rt(),0,2,0.05,0,UiText.qb(),0,3212), new Pgn(3828,UiText.rU(),2,2,0.05,0,UiText.qb(),0,3212), new Pgn(4364,UiText.ru(),4,1,0.4,0,UiText.an(),0,100), new Pgn(5463,UiText.rV(),5,2,1,0,UiText.qR(),0,64255) } },
            { 64920, new Pgn[] { new Pgn(3522,UiText.rv(),0,4,0.5,0,UiText.qo(),0,2e9), new Pgn(3523,UiText.rW(),4,4,1,0,UiText.rA(),0,4e9), new Pgn(3525,UiText.rw(),12,4,1,0,UiText.Empty2(),0,4e9), new Pgn(3727,UiText.rX(),24,4,1,0,UiText.Empty2(),0,4e9), new Pgn(3728,UiText.rx(),28,4,1,0,UiText.Empty2(),0,4e9), new Pgn(5454,UiText.rY(),32,4,1,0,UiText.rA(),0,4e9), new Pgn(5827,UiText.ry(),36,4,0.125,0,UiText.qR(),0,5e8) } },
            { 65255, new Pgn[] { new Pgn(246,UiText.rZ(),0,4,0.05,0,UiText.qn(),0,200000), new Pgn(248,UiText.rz(),4,4,0.05,0,UiText.qn(),0,200000) } },
            { 65201, new Pgn[] { new Pgn(1032,UiText.SA(),0,4,0.125,0,UiText.qR(),0,1e7), new Pgn(1033,UiText.Sa(),4,4,0.05,0,UiText.qn(),0,200000) } },
            { 65188, new Pgn[] { new Pgn(1135,UiText.SB(),0,2,0.03125,-273,UiText.Qm(),-40,180), new Pgn(1136,UiText.Sb(),2,2,0.03125,-273,UiText.Qm(),-40,150), new Pgn(411,UiText.SC(),4,2,0.0078125,-250,UiText.QQ(),-30,100), new Pgn(412,UiText.Sc(),6,2,0.03125,-273,UiText.Qm(),-40,800) } },
            { 64765, new Pgn[] { new Pgn(5313,UiText.SD(),4,2,0.00390625,0,UiText.ql(),0,251), new Pgn(5314,UiText.Sd(),6,2,0.00390625,0,UiText.ql(),0,251) } },
            { 64908, new Pgn[] { new Pgn(3609,UiText.SE(),0,2,0.1,0,UiText.QQ(),0,6425), new Pgn(3610,UiText.Se(),2,2,0.1,0,UiText.QQ(),0,6425) } },
            { 64929, new Pgn[] { new Pgn(3480,UiText.SF(),0,2,0.1,0,UiText.QQ(),0,6425), new Pgn(3481,UiText.Sf(),2,2,0.05,0,UiText.qb(),0,3212) } },
            { 61475, new Pgn[] { new Pgn(4331,UiText.SG(),0,2,0.3,0,UiText.Sg(),0,19276), new Pgn(4334,UiText.SH(),5,1,8,0,UiText.QQ(),0,2000) } },
            { 65178, new Pgn[] { new Pgn(1172,UiText.Sh(),0,2,0.03125,-273,UiText.Qm(),-40,200) } },
            { 57344, new Pgn[] { new Pgn(986,UiText.SI(),0,1,0.4,0,UiText.an(),0,100) } }
        };

        /// <summary>
        /// Four texts shared by the two-bit fields that pass it; four is 2 to the power 2, one text
        /// per possible value. It must be declared before Bit, because static initializers run top
        /// to bottom. If this line moved below Bit, every entry using TAT_BAT would capture null.
        /// </summary>
        private static readonly string[] TAT_BAT = { UiText.Si(), UiText.SJ(), UiText.Bk(), UiText.Sj() };
        /// <summary>
        /// Thirty-two texts, one per value of a five-bit field (2 to the power 5); only entry 976
        /// under 65265 passes it, with a bit count of 5. Like TAT_BAT, it must stay above Bit so it
        /// is not still null when Bit is built. Its first and last texts come from the same UiText
        /// calls as TAT_BAT's first and last, Si and Sj.
        /// </summary>
        private static readonly string[] PTO_TEN = { UiText.Si(), UiText.SK(), UiText.Sk(), UiText.SL(), UiText.Sl(), UiText.SM(), UiText.Sm(), UiText.SN(), UiText.Sn(), UiText.SO(), UiText.So(), UiText.SP(), UiText.Sp(), UiText.SQ(), UiText.Sq(), UiText.SR(), UiText.Sr(), UiText.SS(), UiText.Ss(), UiText.ST(), UiText.St(), UiText.SU(), UiText.Su(), UiText.SV(), UiText.Sv(), UiText.SW(), UiText.Sw(), UiText.SX(), UiText.Sx(), UiText.SY(), UiText.Sy(), UiText.Sj() };

        /// <summary>
        /// In every entry the meanings array has 2 to the power of the bit count elements (4 for 2
        /// bits, 8 for 3, 16 for 4, 32 for 5). Shift plus bit count never exceeds 8, so no field
        /// runs past eight bits from its shift. Keep both rules when adding entries. Fields can
        /// tile one position: under 65265, position 6 has entry 976 at shift 0 with 5 bits and
        /// entry 527 at shift 5 with 3 bits, 5 + 3 = 8. In type positions such as new Bit(...) and
        /// Bit[], Bit refers to the BitField alias.
        /// </summary>
        public static readonly Dictionary<int, Bit[]> Bit = new Dictionary<int, Bit[]>
        {
            { 65265, new Bit[] { new Bit(595,UiText.SZ(),3,0,2,TAT_BAT), new Bit(596,UiText.Sz(),3,2,2,TAT_BAT), new Bit(597,UiText.sA(),3,4,2,TAT_BAT), new Bit(598,UiText.sa(),3,6,2,TAT_BAT), new Bit(599,UiText.sB(),4,0,2,TAT_BAT), new Bit(601,UiText.sb(),4,4,2,TAT_BAT), new Bit(600,UiText.sC(),4,2,2,TAT_BAT), new Bit(602,UiText.sc(),4,6,2,TAT_BAT), new Bit(527,UiText.sD(),6,5,3, new string[]{UiText.Si(), UiText.SK(), UiText.sd(), UiText.sE(), UiText.SN(), UiText.se(), UiText.SO(), UiText.Sj()}), new Bit(976,UiText.sF(),6,0,5,PTO_TEN), new Bit(70,UiText.Nc(),0,2,2,TAT_BAT) } },
            { 61441, new Bit[] { new Bit(563,UiText.Ne(),0,4,2,TAT_BAT), new Bit(1243,UiText.NE(),5,0,2,new string[]{UiText.sf(), UiText.sG(), UiText.Bk(), UiText.Sj()}), new Bit(1439,UiText.Nd(),5,2,2,TAT_BAT), new Bit(1438,UiText.ND(),5,4,2,TAT_BAT) } },
            { 65110, new Bit[] { new Bit(5245,UiText.Nf(),4,5,3, new string[]{UiText.Si(), UiText.sg(), UiText.sH(), UiText.sh(), UiText.sI(), UiText.si(), UiText.sJ(), UiText.Sj()}), new Bit(5246,UiText.sj(),5,5,3,new string[]{UiText.sf(), UiText.sK(), UiText.sk(), UiText.sL(), UiText.sl(), UiText.sM(), UiText.sm(), UiText.Sj()}) } },
            { 64892, new Bit[] { new Bit(3700,UiText.sN(),1,2,2,new string[]{UiText.sf(), UiText.sn(), UiText.sO(), UiText.Sj()}), new Bit(3697,UiText.so(),0,0,3,new string[]{UiText.Si(), UiText.sg(), UiText.sH(), UiText.sh(), UiText.sI(), UiText.si(), UiText.sJ(), UiText.Sj()}), new Bit(3698,UiText.NF(),6,2,3,new string[]{UiText.Si(), UiText.SJ(), UiText.sH(), UiText.sh(), UiText.KB(), UiText.si(), UiText.sJ(), UiText.Sj()}), new Bit(3701,UiText.sP(),1,4,3,new string[]{UiText.sp(), UiText.sQ(), UiText.sq(), UiText.sR(), UiText.KB(), UiText.si(), UiText.sJ(), UiText.Sj()}), new Bit(4175,UiText.sr(),6,5,3,new string[]{UiText.sf(), UiText.sS(), UiText.ss(), UiText.sh(), UiText.KB(), UiText.si(), UiText.sJ(), UiText.Sj()}), new Bit(0,UiText.sT(),0,3,3,new string[]{UiText.st(), UiText.sU(), UiText.sH(), UiText.sh(), UiText.KB(), UiText.si(), UiText.sJ(), UiText.su()}), new Bit(3699,UiText.sV(),1,0,2,new string[]{UiText.sf(), UiText.sv(), UiText.sW(), UiText.Sj()}), new Bit(3702,UiText.sw(),2,0,2,new string[]{UiText.sf(), UiText.sX(), UiText.Bk(), UiText.Sj()}), new Bit(3703,UiText.sx(),2,2,2,TAT_BAT), new Bit(3704,UiText.sY(),2,4,2,TAT_BAT), new Bit(3705,UiText.sy(),2,6,2,TAT_BAT), new Bit(3706,UiText.sZ(),3,0,2,TAT_BAT), new Bit(3707,UiText.sz(),3,2,2,TAT_BAT), new Bit(3708,UiText.TA(),3,4,2,TAT_BAT), new Bit(3709,UiText.Ta(),3,6,2,TAT_BAT), new Bit(3710,UiText.TB(),4,0,2,TAT_BAT), new Bit(3711,UiText.Tb(),4,2,2,TAT_BAT), new Bit(3712,UiText.TC(),4,4,2,TAT_BAT), new Bit(3713,UiText.Tc(),4,6,2,TAT_BAT), new Bit(3714,UiText.TD(),5,0,2,TAT_BAT), new Bit(3715,UiText.Td(),5,2,2,TAT_BAT), new Bit(3716,UiText.TE(),5,4,2,TAT_BAT), new Bit(3717,UiText.Te(),5,6,2,TAT_BAT), new Bit(3718,UiText.TF(),6,0,2,new string[]{UiText.Si(), UiText.SJ(), UiText.Bk(), UiText.Sj()}) } },
            { 65252, new Bit[] { new Bit(593,UiText.Ng(),0,0,2,TAT_BAT), new Bit(594,UiText.Tf(),0,2,2,TAT_BAT), new Bit(590,UiText.TG(),0,6,2,TAT_BAT), new Bit(1081,UiText.Nh(),3,0,2,TAT_BAT), new Bit(1110,UiText.Tg(),4,0,2,TAT_BAT), new Bit(1109,UiText.TH(),4,2,2,TAT_BAT), new Bit(1107,UiText.NH(),4,6,2,TAT_BAT) } },
            { 61442, new Bit[] { new Bit(560,UiText.Th(),0,0,2,TAT_BAT), new Bit(573,UiText.TI(),0,2,2,TAT_BAT), new Bit(574,UiText.Ti(),0,4,2,TAT_BAT) } },
            { 65103, new Bit[] { new Bit(1816,UiText.TJ(),1,0,2,TAT_BAT), new Bit(1818,UiText.Tj(),1,2,2,TAT_BAT), new Bit(1817,UiText.TK(),1,4,2,TAT_BAT), new Bit(1819,UiText.Tk(),1,6,2,TAT_BAT), new Bit(1814,UiText.TL(),0,2,2,new string[]{UiText.sf(), UiText.sG(), UiText.Bk(), UiText.Sj()}), new Bit(1815,UiText.Tl(),0,4,2,TAT_BAT) } },
            { 61444, new Bit[] { new Bit(899,UiText.TM(),0,0,4, new string[]{UiText.Tm(), UiText.TN(), UiText.Tn(), UiText.TO(), UiText.To(), UiText.TP(), UiText.Tp(), UiText.TQ(), UiText.Tq(), UiText.TR(), UiText.Tr(), UiText.TS(), UiText.Ts(), UiText.SQ(), UiText.TT(), UiText.Sj()}), new Bit(1675,UiText.Tt(),6,0,4,new string[]{UiText.TU(), UiText.Tu(), UiText.TV(), UiText.Tv(), UiText.TW(), UiText.Tw(), UiText.TX(), UiText.Tx(), UiText.TY(), UiText.Ty(), UiText.TZ(), UiText.Tz(), UiText.tA(), UiText.ta(), UiText.Bk(), UiText.Sj()}) } },
            { 61443, new Bit[] { new Bit(558,UiText.tB(),0,0,2,new string[]{UiText.sf(), UiText.tb(), UiText.Bk(), UiText.Sj()}), new Bit(559,UiText.tC(),0,2,2,TAT_BAT) } },
            { 65213, new Bit[] { new Bit(977,UiText.tc(),1,0,4,new string[]{UiText.Si(), UiText.tD(), UiText.td(), UiText.tE(), UiText.te(), UiText.tF(), UiText.tf(), UiText.tG(), UiText.tg(), UiText.tH(), UiText.th(), UiText.tI(), UiText.ti(), UiText.tJ(), UiText.TT(), UiText.Sj()}) } },
            { 65245, new Bit[] { new Bit(1665,UiText.tj(),3,6,2,new string[]{UiText.tK(), UiText.tk(), UiText.Bk(), UiText.Sj()}) } },
            { 65279, new Bit[] { new Bit(97,UiText.tL(),0,0,2,new string[]{UiText.sf(), UiText.tl(), UiText.Bk(), UiText.Sj()}), new Bit(5825,UiText.tM(),1,0,3,new string[]{UiText.Si(), UiText.sg(), UiText.sH(), UiText.sh(), UiText.sI(), UiText.si(), UiText.sJ(), UiText.Sj()}) } },
            { 57344, new Bit[] { new Bit(3695,UiText.tm(),5,0,2,TAT_BAT), new Bit(3696,UiText.tN(),5,2,2,TAT_BAT) } },
            { 64914, new Bit[] { new Bit(0,UiText.NG(),0,4,2,TAT_BAT), new Bit(3543,UiText.tn(),0,0,4,new string[]{UiText.tO(), UiText.to(), UiText.tP(), UiText.tp(), UiText.sn(), UiText.tQ(), UiText.tq(), UiText.tR(), UiText.tr(), UiText.tS(), UiText.ts(), UiText.Tz(), UiText.Sp(), UiText.SQ(), UiText.Bk(), UiText.Sj()}) } }
        };

        /// <summary>
        /// Texts come from the same UiText calls used for names in both dictionaries, in an order
        /// of their own. The first, UiText.Ni(), is also the name of entry 190 under 61444, and
        /// UiText.SZ() names bit entry 595 under 65265. Each call runs once, during type
        /// initialization, and the returned strings are stored. Because the array is public, any
        /// caller can still overwrite an element even though the field itself cannot be reassigned.
        /// </summary>
        public static readonly string[] ParameterNames = { UiText.Ni(), UiText.Qi(), UiText.QG(), UiText.QK(), UiText.QI(), UiText.qd(), UiText.QM(), UiText.Qn(), UiText.Qr(), UiText.Qs(), UiText.QS(), UiText.QU(), UiText.Qu(), UiText.qF(), UiText.qL(), UiText.QW(), UiText.qB(), UiText.Qp(), UiText.QN(), UiText.qt(), UiText.QZ(), UiText.QY(), UiText.qv(), UiText.QT(), UiText.QX(), UiText.Qx(), UiText.qw(), UiText.qX(), UiText.RD(), UiText.RE(), UiText.Re(), UiText.RF(), UiText.RH(), UiText.Ri(), UiText.RI(), UiText.RJ(), UiText.Rj(), UiText.RK(), UiText.qe(), UiText.SZ(), UiText.Sz(), UiText.sA(), UiText.sa(), UiText.RV(), UiText.Rv(), UiText.Rx(), UiText.Rh(), UiText.rc(), UiText.Ry(), UiText.RZ(), UiText.Rz(), UiText.ra(), UiText.rd(), UiText.Rk(), UiText.Rp(), UiText.sN(), UiText.sr(), UiText.qr(), UiText.qS(), UiText.sF(), UiText.TG(), UiText.TH(), UiText.Tg(), UiText.so(), UiText.sP(), UiText.rg(), UiText.rH(), UiText.rh(), UiText.rI(), UiText.RQ(), UiText.Rq(), UiText.RR(), UiText.Rr(), UiText.RS(), UiText.Rs(), UiText.ri(), UiText.rJ(), UiText.rj(), UiText.qY(), UiText.qy(), UiText.qZ(), UiText.qz(), UiText.Rl(), UiText.RN(), UiText.Rn(), UiText.rK(), UiText.rL(), UiText.rM(), UiText.rN(), UiText.rn(), UiText.rO(), UiText.ro(), UiText.rP(), UiText.Qz(), UiText.qA(), UiText.qa(), UiText.qg(), UiText.sV(), UiText.sw(), UiText.Te(), UiText.TE(), UiText.Tb(), UiText.TB(), UiText.TC(), UiText.TD(), UiText.Td(), UiText.Tc(), UiText.sx(), UiText.sY(), UiText.sy(), UiText.sZ(), UiText.sz(), UiText.TA(), UiText.Ta(), UiText.TF(), UiText.qG(), UiText.qH(), UiText.qh(), UiText.qj(), UiText.sj(), UiText.tn(), UiText.Qh(), UiText.Qj(), UiText.QJ(), UiText.TM(), UiText.Tt(), UiText.Qk(), UiText.QL(), UiText.QO(), UiText.qf(), UiText.Qo(), UiText.QP(), UiText.Qq(), UiText.Qw(), UiText.re(), UiText.SB(), UiText.Sb(), UiText.SC(), UiText.Sc(), UiText.qJ(), UiText.qI(), UiText.qi(), UiText.Sh(), UiText.SD(), UiText.qM(), UiText.Sd(), UiText.qm(), UiText.qN(), UiText.SE(), UiText.Se(), UiText.qk(), UiText.qK(), UiText.RY(), UiText.RX(), UiText.SF(), UiText.Sf(), UiText.SH(), UiText.SG(), UiText.rt(), UiText.rU(), UiText.ru(), UiText.Rg(), UiText.Rf(), UiText.qW(), UiText.tc(), UiText.SI(), UiText.tL(), UiText.rs() };

        /// <summary>
        /// Describes one field of a few bits: the entry it belongs to, its display name, where it
        /// sits, how far it is shifted, how many bits it spans and one text per possible value. It
        /// is a mutable class with public fields and no checks, so correct results depend on the
        /// table data being entered correctly.
        /// </summary>
        public class BitField
        {
            /// <summary>
            /// Dich and SoBit hold the constructor's shift and bitCount arguments, while the other
            /// fields match their parameters by name. The number can be 0 for more than one entry,
            /// as under 64892 and 64914, so it cannot identify a field on its own.
            /// </summary>
            public int SuspectParameterNumber; public string Name; public int Position; public int Dich; public int SoBit;
            /// <summary>
            /// Stores the caller's array reference itself, not a copy. Every entry built with
            /// TAT_BAT shares that one array, so writing to an element through any of them changes
            /// the text seen by all.
            /// </summary>
            public string[] Nghia; 
            /// <summary>
            /// Accepts any values, including a null name or meanings array, a meanings array of the
            /// wrong length, or a shift plus bit count above 8. Nothing is validated here, so only
            /// the table data keeps the rules noted on Bit.
            /// </summary>
            public BitField(int spn, string name, int position, int shift, int bitCount, string[] meanings)
            {
                // Assigns each parameter to its field without deriving or adjusting anything, so
                // Position, Dich and SoBit read back exactly as written in the table.
                SuspectParameterNumber = spn; Name = name; Position = position; Dich = shift; SoBit = bitCount; Nghia = meanings;
            }
        }
        #endregion
    }
}
