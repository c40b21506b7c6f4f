/*
 * Registers every display string the character uses, in English and Simplified Chinese, through
 * R2API's LanguageAPI. Register is the single entry point, and each token goes through the private
 * Add helper so that all of its registrations happen together.
 */
using R2API;

namespace BravaRio
{
    internal static class Localization
    {
        /// <summary>
        /// Files the English text twice, once through the overload with no language code and once
        /// under "en", and files the Chinese text under "zh-CN". Every token therefore has an
        /// English entry even where no language is named.
        /// </summary>
        static void Add(string token, string english, string chinese)
        {
            LanguageAPI.Add(token, english);
            LanguageAPI.Add(token, english, "en");
            LanguageAPI.Add(token, chinese, "zh-CN");
        }
        public static void Register()
        {
            Add("OBBEVAN_HUD_EQUIPMENT", "Equipment: mount / release motorcycle", "主动装备：骑乘 / 丢出摩托");
            Add("OBBEVAN_HUD_UNLIMITED", "Unlimited ammo", "无限弹药");
            Add("OBBEVAN_HUD_CHARGE", "Execution", "交叉枪决");
            Add("OBBEVAN_HUD_BIKE", "Bike charge", "摩托蓄力");
            Add("OBBEVAN_HINT_RUSH", "Rush burst", "冲刺爆发");
            Add("OBBEVAN_HINT_BURST", "Burst", "原地爆发");
            Add("OBBEVAN_HINT_THROW", "Launch bike", "掷出摩托");
            Add("OBBEVAN_HINT_HOLD", "Hold to charge", "按住蓄力");
            Add("OBBEVAN_HINT_RELEASE", "Release to fire", "松开释放");
            Add("OBBEVAN_HINT_JUMP", "Jump", "跳跃");
            Add("OBBEVAN_HUD_SPREE", "Spree", "狂宴");
            Add("OBBEVAN_HUD_READY", "Ready", "就绪");
            Add("OBBEVAN_HUD_SPREE_HINT", "Primary: rush · Secondary: burst", "主攻击：突击 · 次攻击：原地射击");
            Add("OBBEVAN_HUD_BIKE_HINT", "Air: hold primary, release to throw", "空中：按住主攻击蓄力，松开掷出");
            // SpreeSkillGate compares a body's baseNameToken against this exact key, so renaming
            // the key here silently switches that gate off for the character.
            Add("OBBEVAN_NAME","Obbevan","死怨");
            Add("OBBEVAN_OUTRO", "...Summer grass grows thick; the dreams of warriors vanish into the wilds.", "……夏草繁生，群雄旧梦，尽付荒烟。");
            Add("OBBEVAN_FAILURE", "...Though this body falls, her dreams still race across the barren wilds.", "……此身虽倒，梦仍驰骋于荒野。");
            // The \n\n pairs split the description into paragraphs. The <style=...> rich-text tags
            // appear in both language versions and have to stay balanced in each.
            Add("OBBEVAN_DESCRIPTION","Obbevan combines dual-pistol fire, precise cross volleys and a high-speed motorcycle.\n\n<style=cIsUtility>Joyride occupies the primary equipment slot.</style> Use Equipment to mount or launch the bike; hold Primary in midair to charge the launch.\n\nDuring Satsuriku Spree, use Primary for a rush volley or Secondary for a stationary volley.\n\nDealing damage reduces ultimate cooldown.","死怨以双枪连射、交叉枪决与高速摩托穿梭战场。\n\n<style=cIsUtility>纵情狂飙固定占据主要主动装备槽。</style>按装备键骑乘或掷出摩托，空中按住主攻击蓄力投掷。\n\n杀戮狂宴期间，主攻击突进齐射，次攻击原地齐射。\n\n造成伤害可缩短大招冷却时间。");
            Add("OBBEVAN_PRIMARY_NAME","Kira Pistols","牙罗双枪");
            Add("OBBEVAN_PRIMARY_DESC","Alternate three-round bursts for <style=cIsDamage>100% damage per bullet</style>. Unlimited ammo.","双枪交替三连射，每发造成<style=cIsDamage>100%伤害</style>。无限弹药。");
            Add("OBBEVAN_SECONDARY_NAME","Execution","交叉枪决");
            Add("OBBEVAN_SECONDARY_DESC","Charge to focus an X-shaped volley of <style=cIsDamage>13 × 150% damage</style>. Fully charged at 0.9s; fires automatically at 1.5s. Marked weakpoints grant <style=cIsDamage>1.5× damage and proc coefficient</style>. Cooldown: 6s.","蓄力收紧X形弹道，依次射出<style=cIsDamage>13发150%伤害</style>的子弹。0.9秒蓄满，1.5秒自动释放。命中标记弱点时，<style=cIsDamage>伤害与触发系数均为1.5倍</style>。冷却6秒。");
            Add("OBBEVAN_UTILITY_NAME","Evade","机动闪避");
            // These figures are plain text. The 8 m dash and 30% barrier match EvadeState's 20
            // units/s for 0.4 s and its 0.3 barrier factor, and nothing links them, so changing
            // one needs a matching edit in the other.
            Add("OBBEVAN_UTILITY_DESC","Dash 8m and gain <style=cIsHealing>30% maximum health as barrier</style>. Cooldown: 6s.","疾冲8米，获得<style=cIsHealing>最大生命值30%的屏障</style>。冷却6秒。");
            Add("OBBEVAN_SPECIAL_NAME","Satsuriku Spree","杀戮狂宴");
            // The 8 s, 3 volleys, 36 m, 8 × 200%, 18 m and 0.5 proc figures mirror SpreeState's
            // starting Remaining, its Uses limit and its constants in the same hand-kept way.
            Add("OBBEVAN_SPECIAL_DESC","Gain <style=cIsUtility>30% damage reduction and 3 volleys over 8s</style>. Primary rushes up to 36m before firing; Secondary fires in place. Each volley deals <style=cIsDamage>8 × 200% damage</style> to targets within 18m (0.5 proc coefficient per hit). Cooldown: 45s. Dealing damage reduces its cooldown.","进入持续8秒的狂宴，获得<style=cIsUtility>30%减伤与3次齐射</style>。主攻击突进最多36米后射击，次攻击原地射击。每次对18米内目标造成<style=cIsDamage>8段200%伤害</style>，每段触发系数0.5。冷却45秒，造成伤害可缩短冷却时间。");
            Add("OBBEVAN_BIKE_NAME","Joyride","纵情狂飙");
            Add("OBBEVAN_BIKE_DESC","Ride for 6s with <style=cIsUtility>30% damage reduction and fall protection</style>. Heal <style=cIsHealing>5% maximum health on mounting and 2%/s while riding</style>. Contact deals 100% damage every 0.5s. Launch for a 10m explosion dealing up to <style=cIsDamage>800%–1000% damage</style>, scaling with charge and falling off with distance. Hold Primary in midair to charge; release to launch. Cooldown: 12s.","骑乘6秒，获得<style=cIsUtility>30%减伤与坠落保护</style>。上车回复<style=cIsHealing>5%最大生命值</style>，骑乘每秒回复2%。接触敌人每0.5秒造成100%伤害。掷出后产生10米爆炸，最高造成<style=cIsDamage>800%–1000%伤害</style>，随蓄力提升、距离衰减。空中按住主攻击蓄力，松开投掷。冷却12秒。");
        }
    }
}
