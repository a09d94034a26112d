/*
 * Holds an English/Portuguese phrase table and turns compact string specs into display text.
 * Callers build specs with K and Num, possibly on a thread, and R resolves them later, at read
 * time. There, @ keys go through S, # numbers are formatted by F, % damage and resistance lists
 * expand through List, and anything else goes to the game's Localization. The language is checked
 * on every lookup from the game's selected language, so switching it also changes specs built
 * earlier. Lookups never come back blank: unknown keys and failed formats fall back to the key or
 * the unfilled template.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GalraVan
{
    // The game's language, not a config file's: Portuguese when the game is played in Portuguese, English otherwise.
    internal static class Lang
    {
        /// <summary>
        /// Separates a spec's key from its arguments; R splits on it with no escaping, so no
        /// argument may contain this character.
        /// </summary>
        public const char Sep = '\x1f';
        /// <summary>
        /// Each value holds exactly two strings, English at index 0 and Portuguese at index 1, as S
        /// reads them.
        /// </summary>
        private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>(); // key: { en, pt }

        /// <summary>
        /// A later call with the same key overwrites the earlier pair.
        /// </summary>
        private static void A(string key, string en, string pt) { T[key] = new[] { en, pt }; }

        static Lang()
        {
            A("you", "you", "você");
            A("env", "environment", "ambiente");
            A("cause_fall", "fall", "queda");
            A("cause_drowning", "drowning", "afogamento");
            A("cause_burning", "burning", "queimadura");
            A("cause_freezing", "freezing", "congelamento");
            A("cause_poisoned", "poison", "veneno");
            A("cause_water", "water", "água");           // lava and the ashlands sea are NOT this
            A("cause_smoke", "smoke", "fumaça");
            A("cause_edge", "edge of the world", "borda do mundo");
            A("cause_impact", "impact", "impacto");
            A("cause_cart", "cart", "carroça");
            A("cause_tree", "falling tree", "árvore caindo");
            A("cause_self", "yourself", "você mesmo");
            A("cause_structural", "falling structure", "estrutura caindo");
            A("cause_turret", "turret", "torreta");
            A("cause_boat", "boat", "barco");
            A("cause_stalagtite", "stalactite", "estalactite");
            A("cause_catapult", "catapult", "catapulta");
            A("cause_cinder", "cinder fire", "fogo de brasa");
            A("cause_ashocean", "Ashlands ocean", "mar das Ashlands");
            A("cause_lava", "lava", "lava");
            A("cause_incinerator", "incinerator", "incinerador");
            A("cause_drawbridge", "drawbridge", "ponte levadiça");

            // DAMAGE TYPES
            A("dt_damage", "{0} pure", "{0} puro");
            // List builds dt_ plus the key of a %D entry, so these suffixes must match the keys in
            // damage specs; {0} receives the amount exactly as written in the spec.
            A("dt_blunt", "{0} blunt", "{0} contundente");
            A("dt_slash", "{0} slash", "{0} corte");
            A("dt_pierce", "{0} pierce", "{0} perfurante");
            A("dt_fire", "{0} fire", "{0} fogo");
            A("dt_frost", "{0} frost", "{0} gelo");
            A("dt_lightning", "{0} lightning", "{0} raio");
            A("dt_poison", "{0} poison", "{0} veneno");
            A("dt_spirit", "{0} spirit", "{0} espírito");

            // TYPE NAMES (resistances and stars)
            A("ty_blunt", "blunt", "contundente");
            // List looks these up as ty_ plus a %R key and follows each with an rm_ tier, so
            // fire=Weak reads "fire weak" or "fogo fraco".
            A("ty_slash", "slash", "corte");
            A("ty_pierce", "pierce", "perfurante");
            A("ty_fire", "fire", "fogo");
            A("ty_frost", "frost", "gelo");
            A("ty_lightning", "lightning", "raio");
            A("ty_poison", "poison", "veneno");
            A("ty_spirit", "spirit", "espírito");
            A("ty_dot", "damage over time", "dano contínuo");

            // RESISTANCE TIERS
            A("rm_Resistant", "resistant", "resistente");
            // Suffixes must equal the tier value of a %R entry, case included, since List appends
            // it to rm_ unchanged; an unknown tier shows as the raw key, such as rm_Other.
            A("rm_VeryResistant", "very resistant", "muito resistente");
            A("rm_SlightlyResistant", "slightly resistant", "pouco resistente");
            A("rm_Weak", "weak", "fraco");
            A("rm_VeryWeak", "very weak", "muito fraco");
            A("rm_SlightlyWeak", "slightly weak", "pouco fraco");
            A("rm_Immune", "immune", "imune");
            A("rm_Ignore", "ignores", "ignora");
            // Entries with {0} or {1} need at least that many arguments; with fewer, string.Format
            // throws and S falls back to the template with its braces showing.
            A("st_base", "Base damage: {0}", "Dano base: {0}");
            A("st_base_q", "Base damage: {0} (level {1})", "Dano base: {0} (nível {1})");
            A("st_weapon", "weapon", "arma");
            A("st_mult_attack", "Attack multiplier", "Multiplicador do ataque");
            A("st_skill", "Skill (with random roll)", "Skill (com variação aleatória)");
            A("st_random", "Random roll", "Variação aleatória");
            A("st_stars", "Attacker stars ({0}★)", "Estrelas do atacante ({0}★)");
            A("st_missing_hp", "Missing-health bonus", "Bônus por vida faltando");
            A("st_missing_hp_pct", "Missing-health % bonus", "Bônus por % de vida faltando");
            A("st_adj_game", "Game/mod adjustment", "Ajuste do jogo/mods");
            A("st_adj_combo", "Hit bonus (combo finisher)", "Bônus do golpe (fim de combo)");
            A("st_adj_projectile", "Projectile adjustment", "Ajuste do projétil");
            A("st_adj_aoe", "Area adjustment", "Ajuste da área");
            A("st_fx_attacker", "Effects on attacker", "Efeitos no atacante");
            A("st_src_aoe", "Area effect: {0}", "Efeito de área: {0}");
            A("st_src_projectile", "Projectile: {0}", "Projétil: {0}");
            A("st_src_cause", "Cause: {0}", "Causa: {0}");
            A("st_src_untracked", "Hit without breakdown (untracked source)", "Golpe sem detalhamento (origem não rastreada)");
            A("st_own_damage", "{0} (effect's own damage)", "{0} (dano próprio do efeito)");
            A("x", "×{0}", "×{0}");
            A("x_list", "×{0} ({1})", "×{0} ({1})");
            A("st_mod_enemy", "World: enemy damage", "Mundo: dano dos inimigos");
            A("st_mod_player", "World: player damage", "Mundo: dano dos jogadores");
            A("st_mod_taken", "Damage taken (difficulty)", "Dano recebido (dificuldade)");
            A("st_mod_backstab", "Sneak attack (backstab)", "Ataque furtivo (backstab)");
            A("st_mod_scale_player", "Player-count scaling (vs player)", "Escala por nº de jogadores (contra jogador)");
            A("st_mod_scale_enemy", "Player-count scaling (vs enemy)", "Escala por nº de jogadores (contra inimigo)");
            A("st_mod_staggered", "Target staggered", "Alvo em stagger");
            A("st_mod", "Modifier", "Modificador");
            A("st_armor", "Armor {0}", "Armadura {0}");
            A("st_armor_world", "Base armor (world level) {0}", "Armadura base (nível do mundo) {0}");
            A("st_resist", "Resistances", "Resistências");
            A("st_resist_weak", "Resistances (weak spot)", "Resistências (ponto fraco)");
            A("st_fx_target", "Effects on target", "Efeitos no alvo");
            A("st_block", "Block {0}", "Bloqueio {0}");
            A("st_block_timed", "Block {0} (timed)", "Bloqueio {0} no tempo");
            A("st_parry", "Parry {0}", "Parry {0}");
            A("st_dot_split", "Turns into damage over time (fire/poison/spirit)", "Vira dano contínuo (fogo/veneno/espírito)");
            A("st_hp_cap", "Health cap/other", "Limite de vida/outros");
            A("kind_tower", "tower", "tower");
            A("kind_buckler", "buckler", "buckler");
            A("kind_round", "round", "redondo");
            A("kind_weapon", "with weapon", "com arma");

            // THE HIT LINE
            A("dmg", "{0} damage", "{0} de dano");
            A("dot_extra", "{0} over time", "{0} contínuo");
            // blocked, blocked_timed and parried take two arguments each; passed through K, each
            // argument is itself a spec that R resolves before formatting.
            A("blocked", "blocked {0} ({1})", "bloqueou {0} ({1})");
            A("blocked_timed", "blocked {0} ({1}, timed)", "bloqueou {0} ({1}, no tempo)");
            A("parried", "parry {0} ({1})", "parry {0} ({1})");
            A("guard_broken", "GUARD BROKEN", "GUARDA QUEBRADA");
            A("staggered", "STAGGERED", "CAMBALEOU");
            A("killed", "DIED", "MORREU");
            A("ignored", "IGNORED (dodge/invulnerable)", "IGNORADO (esquiva/invulnerável)");
            A("health", "health", "vida");
            A("hit", "hit {0}", "golpe {0}");
            // The leading space is part of the phrase, so it can be joined straight onto a
            // preceding string with no separator.
            A("no_defense", " (defense calculated on another PC without the mod)", " (defesa calculada em outro PC sem o mod)");
            A("no_attack", " (attack calculated on another PC without the mod)", " (ataque calculado em outro PC sem o mod)");

            // SIDES (who you are to the hit, not the screen's geometry)
            A("attack", "ATTACK", "ATAQUE");
            A("defense", "DEFENSE", "DEFESA");
            // attack_missing takes one argument, while defense_missing takes none.
            A("attack_missing", "unavailable (calculated on another PC without the mod) — hit arrived with {0}", "indisponível (calculado em outro PC sem o mod) — golpe chegou com {0}");
            A("defense_missing", "unavailable (calculated on another PC without the mod)", "indisponível (calculado em outro PC sem o mod)");
            A("received", "Hit received", "Golpe recebido");
            A("now", "{0} now", "{0} na hora");
            A("stagger_add", "{0} +{1} stagger", "{0} +{1} stagger");
            // Four placeholders: amount, seconds, and health before and after.
            A("dot_line", "{0} in {1} s (health {2}→{3})", "{0} em {1} s (vida {2}→{3})");
            A("dot_from", " — from {0}", " — de {0}");
            A("you_died", "YOU DIED", "VOCÊ MORREU");
            A("recap_total", "{0} damage in the last {1} s", "{0} de dano nos últimos {1} s");
            // Singular and plural are separate keys because S has no plural rule; the choice by
            // count has to be made before the lookup.
            A("hits_one", "{0} hit", "{0} golpe");
            A("hits_many", "{0} hits", "{0} golpes");
            A("last_hit", "Killing blow", "Último golpe");
            A("skills_lost", "SKILLS LOST", "SKILLS PERDIDAS");
            A("skills_none", "No skill loss (protection after a recent death)", "Sem perda de skill (proteção de morte recente)");
            A("skills_reset", "All skills were reset (world rule)", "Todas as skills foram zeradas (regra do mundo)");
            A("skills_total", "Total lost: {0} levels", "Total perdido: {0} níveis");
            A("recap_close", "F8 closes", "F8 fecha");
            A("recap_file", "===== DEATH RECAP =====", "===== RESUMO DE MORTE =====");

            // THE FLOATING LOG
            A("w_title", "Combat Log", "Combat Log");
            A("w_free_mouse", "Tab frees the mouse", "Tab libera o mouse");
            A("w_detailed", "Detailed", "Detalhado");
            A("w_list", "List", "Lista");
            A("w_text", "Text", "Texto");
            A("w_normal", "Normal", "Normal");
            A("w_copy", "Copy", "Copiar");
            A("w_copied_log", "log copied", "log copiado");
            A("w_copied_hit", "hit copied", "golpe copiado");
            A("w_empty", "No hits yet.", "Nenhum golpe ainda.");
            A("w_tab_log", "Log", "Log");
            A("w_tab_fight", "Fight", "Luta");
            // FIGHT TRACKER
            A("f_active", "Fight in progress", "Luta em andamento");
            A("f_last", "Last fight", "Última luta");
            // The entry spans two source lines but is still one phrase per language.
            A("f_none", "No fight yet. Fights show up when you or your pets fight enemies (the server needs Combat Log too).",
                "Nenhuma luta ainda. As lutas aparecem quando você ou seus pets enfrentam inimigos (o servidor também precisa do Combat Log).");
            A("f_foes", "Enemies", "Inimigos");
            A("f_alive_count", "{0}/{1} alive", "{0}/{1} vivos");
            A("f_dead", "dead", "morto");
            A("f_alive", "alive", "vivo");
            A("f_dead_count", "{0} dead", "{0} mortos");
            A("f_taken", "taken {0}", "recebido {0}");
            A("f_heal", "healed {0}", "cura {0}");
            A("f_kills", "kills {0}", "abates {0}");
            A("f_overkill", "overkill {0}", "overkill {0}");
            A("f_dps", "{0}/s", "{0}/s");
            A("f_view_current", "Current", "Atual");
            A("f_view_session", "Session", "Sessão");
            A("f_view_history", "History", "Histórico");
            A("f_view_saved", "Saved", "Salvas");
            A("f_back", "← Back", "← Voltar");
            A("f_save", "Save fight", "Salvar luta");
            A("f_saved_ok", "fight saved", "luta salva");
            A("f_is_saved", "Saved ✓", "Salva ✓");
            A("f_delete", "Delete", "Apagar");
            A("f_session_title", "Session: {0} fights", "Sessão: {0} lutas");
            A("f_history_empty", "No finished fight this session yet.", "Nenhuma luta encerrada nesta sessão ainda.");
            A("f_saved_empty", "No saved fights. Open a finished fight and press \"Save fight\".",
                "Nenhuma luta salva. Abra uma luta encerrada e clique em \"Salvar luta\".");
            A("f_players", "{0} players", "{0} jogadores");
            A("f_by_skill", "By skill", "Por skill");
            A("f_by_pet", "By pet", "Por pet");
            A("f_skill_none", "no skill", "sem skill");
            A("f_hits", "{0} hits, {1} per hit", "{0} golpes, {1} por golpe");
            A("f_click_hint", "click a player for the breakdown", "clique num jogador para ver o detalhamento");
        }

        public static bool Portuguese
        {
            get
            {
                // Read again on every call, so there is no cached language to refresh; with no
                // Localization instance yet, English is used.
                string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
                // StartsWith lets any language name beginning with Portuguese select the
                // Portuguese column.
                return lang != null && lang.StartsWith("Portuguese");
            }
        }

        public static string S(string key)
        {
            string[] pair;
            if (!T.TryGetValue(key, out pair)) return key; // unknown = visibly the key, never a blank
            return Portuguese ? pair[1] : pair[0];
        }

        public static string S(string key, params object[] args)
        {
            // Example: S("dmg", "12.50") gives "12.50 damage" in English and "12.50 de dano" in
            // Portuguese; any exception, such as too few arguments, returns the bare template.
            try { return string.Format(S(key), args); }
            catch { return S(key); } // a mangled translation never blanks a line
        }

        // ---------------------------------------------------------------
        // Translation is deferred to READ time, so a sentence can be built on a thread with no Localization and
        // still come out right. Every spec carries its own first byte.
        //   @key  this mod's own words (the table above), arguments separated by Sep
        //   #n    a float to show; fixed 2 decimals, pt-BR uses a comma
        //   %D.., %R..  a damage package or a resistance map
        //   anything else goes through the game's Localization at read time

        public static string K(string key, params string[] args)
        {
            // Arguments are specs themselves, since R resolves each one: K("dmg", Num(12.5f))
            // yields "@dmg", Sep, "#12.5".
            if (args == null || args.Length == 0) return "@" + key;
            return "@" + key + Sep + string.Join(Sep.ToString(), args);
        }

        public static string Num(float v)
        {
            // Stored in invariant culture with up to four decimals so the value reaches read time
            // intact, where F rounds it to two; 12.5 becomes "#12.5".
            return "#" + v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public static string R(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return "";
            switch (spec[0])
            {
                case '@':
                {
                    // A flat split: an argument that is itself an @ spec can only be a bare key,
                    // because any Sep inside it would become one of the outer spec's arguments.
                    var parts = spec.Substring(1).Split(Sep);
                    var args = new object[parts.Length - 1];
                    // Each argument resolves recursively: tracing "@dmg", Sep, "#12.5", the
                    // argument becomes 12.50 (12,50 in Portuguese) and the line "12.50 damage",
                    // while a plain-word argument would pass through the game's Localization.
                    for (int i = 1; i < parts.Length; i++) args[i - 1] = R(parts[i]);
                    return S(parts[0], args);
                }
                case '#':
                    float f;
                    // An unparseable number shows as the raw spec, # included.
                    return float.TryParse(spec.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? F(f) : spec;
                case '%':
                    if (spec.Length > 1 && spec[1] == 'D') return List(spec.Substring(2), true);
                    if (spec.Length > 1 && spec[1] == 'R') return List(spec.Substring(2), false);
                    // A % spec with any other second character, or none, is returned untouched.
                    return spec;
                default:
                    // the game's own words, looked up AT READ TIME so the spec can be built on a thread
                    return Localization.instance != null ? Localization.instance.Localize(spec) : spec;
            }
        }

        private static string List(string body, bool damage)
        {
            var items = new List<string>();
            // The body is semicolon-separated key=value pairs; pairs with no '=' or an empty key
            // are dropped.
            foreach (var kv in body.Split(';'))
            {
                int eq = kv.IndexOf('=');
                if (eq <= 0) continue;
                string k = kv.Substring(0, eq), v = kv.Substring(eq + 1);
                // Example: "%Dslash=12.5;fire=3" gives "12.5 slash, 3 fire"; the amount text is
                // used as written, without F's rounding or comma.
                if (damage) items.Add(S("dt_" + k, v));
                else items.Add(S("ty_" + k) + " " + S("rm_" + v));
            }
            return string.Join(", ", items.ToArray());
        }

        public static string F(float v)
        {
            // Invariant formatting, then a dot-to-comma swap: 3.14159 shows as 3.14, or 3,14 in
            // Portuguese; "0.00" adds no thousands separator, so only the decimal point changes.
            string s = v.ToString("0.00", CultureInfo.InvariantCulture);
            return Portuguese ? s.Replace('.', ',') : s;
        }

        public static string F1(float v)
        {
            // Same as F with one decimal: 7.46 becomes 7.5, or 7,5 in Portuguese.
            string s = v.ToString("0.0", CultureInfo.InvariantCulture);
            return Portuguese ? s.Replace('.', ',') : s;
        }
    }
}
