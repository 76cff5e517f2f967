/*
 * Holds the text for an invite pop-up in several languages and chooses one set by language code.
 * The fallback is the English set. Fit rewrites text so that it renders with a font's character
 * set. Characters the font lacks are replaced by ASCII substitutes, and a set is rejected as a
 * whole when any character cannot be shown. ValidUrl accepts only https invite links of a narrow
 * shape before anything opens them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MarvelPrototype
{
    internal sealed class InviteStrings
    {
        internal readonly string Code, Title, Body, Join, Close, DontShow, NoLink;
        internal InviteStrings(string code, string title, string body, string join,
                               string close, string dontShow, string noLink)
        { Code = code; Title = title; Body = body; Join = join; Close = close;
          DontShow = dontShow; NoLink = noLink; }
        /// <summary>
        /// The order here matches the constructor's parameters after code, and the instance Fit
        /// relies on it when it rebuilds a set from t[0]..t[5].
        /// </summary>
        internal string[] Fields { get { return new[] { Title, Body, Join, Close, DontShow, NoLink }; } }

        internal static readonly InviteStrings English = new InviteStrings("LANG_EN_US",
            "Marvel Prototype — Join our Discord", "Watch teasers for upcoming updates, get the latest news, suggest characters and report bugs. Join our Discord community!",
            "Join Discord", "Close", "Don’t show again", "The invite link is not configured.");
        /// <summary>
        /// Keys are the same codes stored in each set's Code field.
        /// </summary>
        internal static readonly Dictionary<string, InviteStrings> ByCode = new Dictionary<string, InviteStrings>
        {
            { "LANG_EN_US", English },
            { "LANG_RU", new InviteStrings("LANG_RU","Marvel Prototype — наш Discord","Смотри тизеры будущих обновлений, узнавай новости, предлагай персонажей и сообщай об ошибках. Присоединяйся к нашему Discord!","Перейти в Discord","Закрыть","Больше не показывать","Ссылка-приглашение не настроена.") },
            { "LANG_FR", new InviteStrings("LANG_FR","Marvel Prototype — Rejoins notre Discord","Regarde les teasers des prochaines mises à jour, suis les dernières actualités, propose des personnages et signale les bugs. Rejoins notre communauté Discord !","Rejoindre Discord","Fermer","Ne plus afficher","Le lien d’invitation n’est pas configuré.") },
            { "LANG_IT", new InviteStrings("LANG_IT","Marvel Prototype — Unisciti al nostro Discord","Guarda i teaser dei prossimi aggiornamenti, scopri le ultime novità, proponi personaggi e segnala i bug. Unisciti alla nostra community su Discord!","Entra su Discord","Chiudi","Non mostrare più","Il link di invito non è configurato.") },
            { "LANG_DE", new InviteStrings("LANG_DE","Marvel Prototype — Tritt unserem Discord bei","Sieh dir Teaser kommender Updates an, erfahre die neuesten News, schlage Charaktere vor und melde Fehler. Werde Teil unserer Discord-Community!","Discord beitreten","Schließen","Nicht mehr anzeigen","Der Einladungslink ist nicht eingerichtet.") },
            { "LANG_ES", new InviteStrings("LANG_ES","Marvel Prototype — Únete a nuestro Discord","Mira avances de las próximas actualizaciones, entérate de las últimas novedades, sugiere personajes e informa de errores. ¡Únete a nuestra comunidad de Discord!","Unirse a Discord","Cerrar","No volver a mostrar","El enlace de invitación no está configurado.") },
            { "LANG_PT_BR", new InviteStrings("LANG_PT_BR","Marvel Prototype — Entre no nosso Discord","Veja prévias das próximas atualizações, acompanhe as últimas novidades, sugira personagens e relate bugs. Entre na nossa comunidade do Discord!","Entrar no Discord","Fechar","Não mostrar novamente","O link de convite não está configurado.") },
            { "LANG_CH", new InviteStrings("LANG_CH","Marvel Prototype — 加入我们的 Discord","观看后续更新的预告，获取最新消息，推荐新角色并反馈错误。快来加入我们的 Discord 社区吧！","加入 Discord","关闭","不再显示","尚未配置邀请链接。") },
            { "LANG_JA", new InviteStrings("LANG_JA","Marvel Prototype — Discordに参加しよう","今後のアップデートのティザーを見たり、最新ニュースをチェックしたり、キャラクターを提案したり、バグを報告したりできます。私たちのDiscordコミュニティに参加しよう！","Discordに参加","閉じる","今後表示しない","招待リンクが設定されていません。") }
        };

        /// <summary>
        /// Falls back to English when the code is null or unknown, and also when the chosen set has
        /// any null or empty field, so a partial translation is never shown.
        /// </summary>
        internal static InviteStrings For(string code)
        {
            InviteStrings s;
            if (code != null && ByCode.TryGetValue(code, out s))
            {
                foreach (var f in s.Fields)
                    if (string.IsNullOrEmpty(f)) return English;
                return s;
            }
            return English;
        }

        /// <summary>
        /// The typographic characters map to close ASCII forms. The full-width punctuation gets a
        /// trailing space, and '¡' maps to an empty string so it is dropped.
        /// </summary>
        private static readonly Dictionary<char, string> Substitutes =
            new Dictionary<char, string>
            {
                { '—', "-" }, { '–', "-" }, { '’', "'" }, { '\u00A0', " " },
                { '！', "!" }, { '，', ", " }, { '。', ". " }, { '、', ", " }, { '¡', "" }
            };

        // Add ASCII substitutes before rejecting any character absent from this game font.
        internal static string Fit(string text, Func<char, bool> has)
        {
            if (string.IsNullOrEmpty(text)) return text;
            StringBuilder b = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Spaces and newlines are kept even when the font check says the font lacks them.
                if (c == ' ' || c == '\n' || has(c)) b.Append(c);
                else
                {
                    string sub;
                    if (Substitutes.TryGetValue(c, out sub))
                    {
                        bool ok = true;
                        // Spaces in a substitute are not checked, and an empty substitute passes
                        // with nothing to check. For example, "Don’t" becomes "Don't" when the
                        // font has an apostrophe but not ’.
                        foreach (char s in sub) if (s != ' ' && !has(s)) ok = false;
                        if (ok) { b.Append(sub); continue; }
                    }
                    // One character that can be neither shown nor substituted rejects the whole
                    // text.
                    return null;
                }
            }
            // The trim removes the space that a final '。' or '！' substitute leaves at the end.
            return b.ToString().Trim();
        }
        /// <summary>
        /// Returns null if any field cannot be fitted, which leaves the caller free to try another
        /// set or font.
        /// </summary>
        internal InviteStrings Fit(Func<char, bool> has)
        {
            string[] f = Fields; string[] t = new string[f.Length];
            for (int i = 0; i < f.Length; i++) { t[i] = Fit(f[i], has); if (t[i] == null) return null; }
            return new InviteStrings(Code, t[0], t[1], t[2], t[3], t[4], t[5]);
        }

        /// <summary>Open browser only for this exact shape: official discord.gg or absolute /invite path.</summary>
        internal static bool ValidUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            url = url.Trim();
            Uri u;
            // Only absolute https URIs get past this check.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https") return false;
            // Trimming slashes from both ends lets "/abc/" count as the one segment "abc". The
            // query and fragment are not part of AbsolutePath, so they play no part in the checks.
            string host = u.Host.ToLowerInvariant(), path = u.AbsolutePath.Trim('/');
            // The short host needs exactly one path segment of at least two characters.
            if (host == "discord.gg") return path.Length >= 2 && path.IndexOf('/') < 0;
            // "invite/" is 7 characters, so a length over 9 needs at least 3 more, as in
            // "invite/abc".
            return (host == "discord.com" || host == "www.discord.com" || host == "discordapp.com")
                   && path.StartsWith("invite/", StringComparison.Ordinal) && path.Length > 9;
        }
    }
}
