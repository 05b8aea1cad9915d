using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace FendaVel
{
    [BepInPlugin(PluginGuid, "FendaVel Delta", "1.0.25")]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.FendaVelDelta";
        internal static CorePlugin Instance;
        internal static ConfigEntry<float> NormalBlue;
        internal static ConfigEntry<float> DodgePink;
        internal static ConfigEntry<float> PerfectPink;
        internal static ConfigEntry<float> MeterMax;
        internal static ConfigEntry<float> InitialSp;
        internal static ConfigEntry<float> SpRegen;
        internal static ConfigEntry<float> SpecialSp;
        internal static ConfigEntry<float> SpecialCooldown;
        internal static ConfigEntry<float> FrenzyInitial;
        internal static ConfigEntry<float> FrenzyMax;
        internal static ConfigEntry<float> FrenzyDrain;
        internal static ConfigEntry<float> FrenzyInterval;
        internal static ConfigEntry<float> FrenzyBonus;
        internal static ConfigEntry<float> DodgeCooldown;
        internal static ConfigEntry<float> DodgeDuration;
        internal static ConfigEntry<float> DodgePerfectWindow;
        internal static ConfigEntry<float> DodgeSpeed;
        internal static ConfigEntry<float> PerfectCooldown;
        internal static ConfigEntry<float> FractureDuration;
        internal static ConfigEntry<float> FractureRadius;
        internal static ConfigEntry<float> BarrierFraction;
        internal static ConfigEntry<float> BarrierDuration;
        internal static ConfigEntry<float> ParryDuration;
        internal static ConfigEntry<float> ParryPerfectWindow;
        internal static ConfigEntry<float> PerfectParryFracture;
        internal static ConfigEntry<float> ChargeDamage;
        internal static ConfigEntry<float> ChargeExtraDamage;
        internal static ConfigEntry<float> CounterDamage;
        internal static ConfigEntry<float> PerfectCounterDamage;
        internal static ConfigEntry<float> MeleeRange;
        internal static ConfigEntry<float> MeleeAngle;
        internal static ConfigEntry<float> ComboTimeout;
        internal static ConfigEntry<float> ChargeHold;
        internal static ConfigEntry<float> DreamCooldown;
        internal static ConfigEntry<float> DreamDelay;
        internal static ConfigEntry<float> DreamSelfDamage;
        internal static ConfigEntry<float> DreamDamage;
        internal static ConfigEntry<float> DreamDuration;
        internal static ConfigEntry<float> DreamBonus;
        internal static ConfigEntry<float> DreamInterval;
        internal static ConfigEntry<float> DreamRange;
        internal static ConfigEntry<float> DreamExplosionRange;
        internal static ConfigEntry<float> DreamCrit;
        internal static ConfigEntry<float> DreamFrenzySp;
        internal static ConfigEntry<float> DreamFrenzySpCooldown;
        internal static ConfigEntry<float> DreamFrenzyReduction;
        internal static ConfigEntry<string> NormalDamage;
        internal static ConfigEntry<string> FrenzyDamage;
        internal static ConfigEntry<bool> VoicesEnabled;
        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<bool> CombatAudioEnabled;
        internal static ConfigEntry<float> CombatAudioVolume;
        private readonly DeltaContent content = new DeltaContent();
        private static readonly PropertyInfo critProperty = typeof(CharacterBody).GetProperty("crit");
        private static readonly PropertyInfo critMultiplierProperty = typeof(CharacterBody).GetProperty("critMultiplier");
        private static readonly PropertyInfo moveSpeedProperty = typeof(CharacterBody).GetProperty("moveSpeed");
        internal static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>
        {
            { "DELTA_NAME", "狂热蓝调Δ" },
            { "DELTA_SUBTITLE", "二重印痕" },
            { "DELTA_DESC", "物理近战生存者。<style=cIsUtility>普攻</style>积蓝色动能，<style=cIsUtility>闪避</style>积粉色动能；双条充满后长按普攻蓄力进入双剑狂热。<style=cIsDamage>睡美人之梦</style>主动可触发招架反击或极限闪避。" },
            { "DELTA_OUTRO", "她走了，留下的色彩仍在跳动。" },
            { "DELTA_FAIL", "她留在了这片星球，继续那首未完成的蓝调。" },
            { "DELTA_PRIMARY_NAME", "异色随想" },
            { "DELTA_PRIMARY_DESC", "点击左键逐次接续六招大剑连击；长按只用于双条满后的蓄力，不会自动连攻。每招获得<style=cIsUtility>150蓝色动能</style>，未命中也获得。第四至第六招命中回复1SP；狂热时切换双剑三招。伤害倍率可配置。" },
            { "DELTA_SECONDARY_NAME", "即兴速写·闪避" },
            { "DELTA_SECONDARY_DESC", "拥有2个闪避存量，每次获得200粉色动能。开始短时间内躲过攻击触发极限闪避：额外400粉色、3秒时空、4秒敌人禁锢及最大生命15%的屏障，屏障最多持续6秒并提高25%暴击率。睡美人之梦自伤也可触发。狂热期间不获得粉蓝，时空期间暂停动能流失。" },
            { "DELTA_UTILITY_NAME", "睡美人之梦·荆棘摇篮" },
            { "DELTA_UTILITY_DESC", "<style=cIsUtility>0SP，18秒冷却</style>。0.5秒后自伤1并对周围敌人造成<style=cIsDamage>800%伤害</style>；之后5秒攻击命中产生100%伤害爆炸，每秒最多一次。自伤可触发招架反击或极限闪避，在RoR2中不会致命。范围为适配值。" },
            { "DELTA_SPECIAL_NAME", "旧日残像·招架反击" },
            { "DELTA_SPECIAL_DESC", "<style=cIsUtility>50SP，9秒冷却</style>。进入0.7秒招架态势，受击或时间结束后释放400%+400%反击；摆出态势时立即受击改为100%+400%+1000%强化反击并触发1.6秒时空。进入狂热并补充2400动能，动能上限4800；狂热结束后恢复之前的粉蓝。发动后9秒内暴击率与物理伤害各提高15%。" },
            { "DELTA_PASSIVE_NAME", "二重印痕·双剑狂热" },
            { "DELTA_PASSIVE_DESC", "粉蓝动能各1200，双满后长按普攻蓄力，清空双条、提高蓄力400%伤害并进入双剑狂热。普通前三招闪避接下一招，第四至第六招闪避接第四招。狂热期间停止积粉蓝，每0.2秒消耗75狂热动能。必杀入狂热保留粉蓝，结束恢复。状态图标的蓝、粉、紫数字表示动能百分比，黄色数字表示SP。" },
            { "DELTA_DEFAULT_SKIN", "狂热蓝调Δ" },
        };

        private void Awake()
        {
            Instance = this;
            const string sourceDesc = "已核对的原作机制数值；在 RoR2 中运行。";
            const string adaptation = "RoR2 本地适配默认值，尚未核对为原作技能表数值。联机玩家应使用相同配置。";
            const string table = "历史客户端原始技能表数值，已与较新表描述交叉核对；尚未解出本机9.1表。伤害登记时刻仍从原动作推定。";
            NormalBlue = Config.Bind("原作动能", "普通每招蓝色", 150f, sourceDesc);
            DodgePink = Config.Bind("原作动能", "每次闪避粉色", 200f, sourceDesc);
            PerfectPink = Config.Bind("原作动能", "极限闪避额外粉色", 400f, sourceDesc);
            MeterMax = Config.Bind("原作动能", "粉蓝各自上限", 1200f, sourceDesc);
            FrenzyDrain = Config.Bind("原作动能", "狂热每次流失", 75f, sourceDesc);
            FrenzyInterval = Config.Bind("原作动能", "狂热流失间隔秒", .2f, sourceDesc);
            ChargeExtraDamage = Config.Bind("原作动能", "灵感迸发蓄力倍率增量", 4f, "原作技能截图：蓄力攻击造成的物理伤害提高攻击力的400%，并入原蓄力伤害。");
            InitialSp = Config.Bind("原作武器被动", "初始额外SP", 35f, "睡美人之梦65级：二重梦境在战斗开始时额外35SP。");
            SpRegen = Config.Bind("可选适配", "每秒SP回复", 0f, "默认关闭。尚未获得原作基础命中SP表；此选项仅用于额外自定义回复。");
            SpecialSp = Config.Bind("原作技能表", "必杀SP消耗", 50f, table);
            SpecialCooldown = Config.Bind("原作技能表", "必杀冷却秒", 9f, table);
            FrenzyInitial = Config.Bind("原作技能表", "首次狂热动能及必杀补充", 2400f, table);
            FrenzyMax = Config.Bind("原作技能表", "狂热动能上限", 4800f, table);
            FrenzyBonus = Config.Bind("原作武器被动", "狂热普攻物理伤害倍率", 1.35f, "睡美人之梦65级：狂热普通攻击物理伤害提高35%。");
            DreamCrit = Config.Bind("原作武器被动", "常驻暴击率百分比", 15f, "睡美人之梦65级：噩梦原点常驻暴击率提高15%。");
            DreamFrenzySp = Config.Bind("原作武器被动", "入狂热回复SP", 6f, "睡美人之梦65级：樱桃炸弹进入狂热回复6SP。");
            DreamFrenzySpCooldown = Config.Bind("原作武器被动", "入狂热回复SP冷却秒", 20f, sourceDesc);
            DreamFrenzyReduction = Config.Bind("原作武器被动", "狂热所受伤害降低比例", .2f, "睡美人之梦65级：狂热所受全部伤害降低20%。");
            DodgeCooldown = Config.Bind("RoR2适配", "闪避每个存量回复秒", 4f, adaptation);
            DodgeDuration = Config.Bind("原作控制器", "闪避持续秒", .429f, "闪避保护及最早取消窗口；收尾动作另按原控制器播放，未延长保护时间。水平根位移按入招时moveSpeed/baseMoveSpeed缩放，无敌起止事件尚未解出。");
            DodgePerfectWindow = Config.Bind("RoR2适配", "闪避开始后极限窗口秒", .18f, adaptation);
            DodgeSpeed = Config.Bind("RoR2适配", "闪避移动速度倍率", 3.2f, adaptation);
            PerfectCooldown = Config.Bind("原作技能表", "极限闪避效果冷却秒", 15f, table);
            FractureDuration = Config.Bind("原作动能", "极限闪避时空秒", 3f, "暂停自身狂热流失，局部减慢敌人动作、攻击状态、技能回复与移动；额外4秒禁锢，不改变全局时间。");
            FractureRadius = Config.Bind("RoR2适配", "时空敌人减速范围", 35f, adaptation);
            BarrierFraction = Config.Bind("原作技能表", "极闪屏障最大生命比例", .15f, table);
            BarrierDuration = Config.Bind("原作技能表", "极闪屏障最长秒", 6f, table);
            ParryDuration = Config.Bind("原作技能表", "招架窗口秒", .7f, table);
            ParryPerfectWindow = Config.Bind("RoR2适配", "完美弹反开始窗口秒", .2f, adaptation);
            PerfectParryFracture = Config.Bind("原作动能", "完美弹反时空秒", 1.6f, "原作攻略描述的1.6秒时空；敌人减速范围为RoR2适配。");
            ChargeDamage = Config.Bind("原作技能表", "蓄力主攻击倍率", 4f, table);
            CounterDamage = Config.Bind("原作技能表", "普通反击倍率", 8f, table + " 原描述400%+400%，按两段登记。");
            PerfectCounterDamage = Config.Bind("原作技能表", "完美弹反倍率", 15f, table + " 原描述100%+400%+1000%，按三段登记。");
            NormalDamage = Config.Bind("原作技能表", "普通六招总倍率", "1.2,1.4,1.6,1.8,2.8,3.0", table + " 逐段分配遵照原120%；70%+70%；40%+120%；180%；140%+140%；300%。");
            FrenzyDamage = Config.Bind("原作技能表", "狂热三招总倍率", "2.4,2.4,5.6", table + " 每段拆分未解出，当前按动作候选分摊总倍率。");
            MeleeRange = Config.Bind("RoR2适配", "大剑攻击范围米", 7f, adaptation + " 按敌人有效受击碰撞体的最近表面判定，适用于大型敌人。");
            MeleeAngle = Config.Bind("RoR2适配", "大剑攻击半角度", 75f, adaptation);
            ComboTimeout = Config.Bind("RoR2适配", "普攻断连秒", 1.3f, adaptation);
            ChargeHold = Config.Bind("RoR2适配", "双满长按普攻蓄力秒", .6333333f, "基础攻速下长按进入蓄力的秒数；按用户原作录像先完成一次普攻再蓄力，随攻速等比换算。该阈值由录像校准，原输入脚本尚未恢复。");
            if (Math.Abs(ChargeHold.Value - .35f) < .00001f) ChargeHold.Value = .6333333f;
            DreamCooldown = Config.Bind("原作武器主动", "荆棘摇篮冷却秒", 18f, "睡美人之梦65级官方武器指南数值；不消耗SP。");
            DreamDelay = Config.Bind("原作武器主动", "荆棘摇篮延迟秒", .5f, sourceDesc);
            DreamSelfDamage = Config.Bind("原作武器主动", "荆棘摇篮自伤", 1f, "可以触发招架反击或极限闪避；RoR2中设为不致命。");
            DreamDamage = Config.Bind("原作武器主动", "荆棘摇篮敌人伤害倍率", 8f, sourceDesc);
            DreamDuration = Config.Bind("原作武器主动", "命中附加爆炸持续秒", 5f, sourceDesc);
            DreamBonus = Config.Bind("原作武器主动", "命中附加爆炸倍率", 1f, sourceDesc);
            DreamInterval = Config.Bind("原作武器主动", "命中附加爆炸最小间隔秒", 1f, sourceDesc);
            DreamRange = Config.Bind("RoR2适配", "武器主动范围米", 8f, adaptation);
            DreamExplosionRange = Config.Bind("RoR2适配", "命中附加爆炸范围米", 3f, adaptation);
            VoicesEnabled = Config.Bind("角色语音", "启用原作语音", true, "使用本机提取的Δ中文原声；死亡语音已按用户要求关闭，受击语音保留。音量同时跟随游戏主音量和音效音量。");
            VoiceVolume = Config.Bind("角色语音", "语音相对音量", 1f, "0至1，仅调整本角色原作语音。");
            CombatAudioEnabled = Config.Bind("角色音效", "启用原作攻击音效", true, "使用本机提取的Δ战斗音效，跟随游戏主音量和音效音量。");
            CombatAudioVolume = Config.Bind("角色音效", "攻击音效相对音量", 1f, "0至1，仅调整本角色原作攻击音效，与人物语音分开。");
            ContentManager.collectContentPackProviders += RegisterContent;
            On.RoR2.Language.LoadStrings += AddLanguage;
            On.RoR2.HealthComponent.TakeDamageProcess += InterceptDamage;
            On.RoR2.CharacterBody.RecalculateStats += ApplySourceStats;
            On.RoR2.HealthComponent.GetBarrierDecayRate += ApplyOwnedBarrierDecay;
            GlobalEventManager.onClientDamageNotified += DeltaVoice.NotifyDamage;
            DeltaImpactEffects.Init();
            DeltaKineticHud.Init();
            DeltaBodyRendering.Init();
            DeltaSceneDepth.Init();
            DeltaRedItem.Init();
            Logger.LogInfo("FendaVel Delta: native independent survivor provider registered. " + DeltaMeters.CheckInvariants());
        }
        private void RegisterContent(ContentManager.AddContentPackProviderDelegate add) => add(content);
        private static void InterceptDamage(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, RoR2.HealthComponent self, DamageInfo info)
        {
            DeltaController dealer = info != null && info.attacker ? info.attacker.GetComponent<DeltaController>() : null;
            DeltaPassives dealerPassives = dealer ? dealer.GetComponent<DeltaPassives>() : null;
            DeltaSourceKind dealerKind = dealer ? dealer.CurrentSourceKind : DeltaSourceKind.None;
            if (NetworkServer.active && self && self.body && info != null)
            {
                DeltaController victim = self.body.GetComponent<DeltaController>();
                if (victim)
                {
                    if (info.attacker != self.gameObject && !info.rejected)
                    {
                        if (victim.IsFrenzy) info.damage *= 1f - Mathf.Clamp(DreamFrenzyReduction.Value, 0f, 1f);
                        DeltaPassives victimPassives = victim.GetComponent<DeltaPassives>();
                        if (victimPassives) info.damage *= victimPassives.IncomingMultiplier(victim.Normal4To6Active);
                    }
                    victim.TryBlockDamage(info);
                }
                if (dealerPassives && !info.rejected && info.damage > 0f)
                {
                    float amount = dealerPassives.SourceDamageMultiplier(self.body, dealerKind);
                    if (dealerKind == DeltaSourceKind.Frenzy && self.body != dealerPassives.Body)
                    {
                        float extra = dealerPassives.UltimateBuffActive ? DeltaPassiveRules.UltimatePhysicalDamage : 0f;
                        amount *= (Positive(FrenzyBonus, .1f) + extra) / (1f + extra);
                    }
                    info.damage *= amount;
                    if (info.crit && dealerKind == DeltaSourceKind.PerfectCounter && self.body != dealer.GetComponent<RoR2.CharacterBody>())
                    {
                        RoR2.CharacterBody body = dealerPassives.Body;
                        float extraCriticalDamage = dealerPassives.CriticalDamageBonus(dealerKind) - dealerPassives.CriticalDamageBonus(DeltaSourceKind.Normal);
                        float criticalMultiplier = body ? Mathf.Max(.01f, body.critMultiplier) : 2f;
                        info.damage *= (criticalMultiplier + extraCriticalDamage) / criticalMultiplier;
                    }
                }
            }
            orig(self, info);
            if (NetworkServer.active && info != null && !info.rejected && info.damage > 0f && info.procCoefficient > 0f && info.attacker && self && self.body)
            {
                if (dealerPassives) dealerPassives.TryRegisterHit(self.body, info, dealerKind == DeltaSourceKind.Frenzy);
                if (dealer) dealer.TryDreamBonus(self.body.corePosition);
            }
        }
        private static void ApplySourceStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, RoR2.CharacterBody body)
        {
            orig(body);
            if (!body || !Run.instance) return;
            // Freezing overrides mobility multipliers that may write moveSpeed later in recalculation.
            if (DeltaFracture.IsImmobilized(body))
            {
                moveSpeedProperty.SetValue(body, 0f, null);
            }
            else if (DeltaFracture.IsAffected(body))
            {
                moveSpeedProperty.SetValue(body, body.moveSpeed * DeltaFracture.LocalTimeScaleAdaptation, null);
            }
            DeltaPassives passives = body.GetComponent<DeltaPassives>();
            DeltaController controller = body.GetComponent<DeltaController>();
            if (!controller) return;
            float crit = passives ? passives.CriticalChanceBonus(DeltaSourceKind.Normal) : 0f;
            // Only Delta's own barrier receives the post-perfect-dodge buff; ordinary/shared barriers do not.
            if (controller.OwnBarrierActive) crit += 25f;
            critProperty.SetValue(body, body.crit + crit, null);
            if (passives) critMultiplierProperty.SetValue(body, body.critMultiplier + passives.CriticalDamageBonus(DeltaSourceKind.Normal), null);
        }
        private static float ApplyOwnedBarrierDecay(On.RoR2.HealthComponent.orig_GetBarrierDecayRate orig, RoR2.HealthComponent health)
        {
            DeltaController controller = health && health.body ? health.body.GetComponent<DeltaController>() : null;
            return controller && controller.OwnBarrierActive ? 0f : orig(health);
        }

        private static void AddLanguage(On.RoR2.Language.orig_LoadStrings orig, RoR2.Language language)
        {
            orig(language);
            foreach (var pair in Tokens) language.SetStringByToken(pair.Key, pair.Value);
        }
        internal static float Positive(ConfigEntry<float> entry, float minimum) => Math.Max(minimum, entry.Value);
        internal static void LogInfo(string message) { if (Instance) Instance.Logger.LogInfo(message); }
        internal static float Sequence(ConfigEntry<string> entry, int index, float fallback)
        {
            string[] parts = entry.Value.Split(',');
            float value;
            return index < parts.Length && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f
                ? value : fallback;
        }
        private void OnDestroy()
        {
            ContentManager.collectContentPackProviders -= RegisterContent;
            On.RoR2.Language.LoadStrings -= AddLanguage;
            On.RoR2.HealthComponent.TakeDamageProcess -= InterceptDamage;
            On.RoR2.CharacterBody.RecalculateStats -= ApplySourceStats;
            On.RoR2.HealthComponent.GetBarrierDecayRate -= ApplyOwnedBarrierDecay;
            GlobalEventManager.onClientDamageNotified -= DeltaVoice.NotifyDamage;
            DeltaVoice.Shutdown();
            DeltaCombatAudio.Shutdown();
            DeltaImpactEffects.Shutdown();
            DeltaImpactAudio.Shutdown();
            DeltaKineticHud.Shutdown();
            DeltaBodyRendering.Shutdown();
            DeltaSceneDepth.Shutdown();
            DeltaFracture.Uninstall();
            DeltaRenderBridge.Shutdown();
            DeltaRedItem.Shutdown();
            DeltaFractureAudio.Shutdown();
            DeltaParryEffects.Shutdown();
            DeltaDodgeEffects.Shutdown();
        }
    }
}
