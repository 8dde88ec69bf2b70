/*
 * Turns chat lines and a command file into calls of one handler that a plug-in registers, and
 * sends or logs the handler's reply. Register stores the channel name, handler and log. Tick,
 * called every frame, subscribes OnChat to ChatMessage once per router instance, and only on a
 * server, so chat is heard only after Register and the first Tick that finds a router. OnChat acts
 * on "#name" lines from known peers whose host name is on the admin list. CheckFile feeds file
 * lines to a handler with the file name as both admin arguments, and logs through the log Register
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Elralix.Admin
{
    /// <summary>Команда администратора: первое слово строки — глагол.</summary>
    public sealed class AdminCommand
    {
        /// <summary>
        /// The first word in lower case, or "" for an empty or null line.
        /// </summary>
        public string Verb = "";

        public static AdminCommand Parse(string line)
        {
            // Spaces and tabs both separate words and runs of them collapse, so "  LIST\tall"
            // gives the verb "list".
            string[] words = (line ?? "").Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return new AdminCommand { Verb = words.Length > 0 ? words[0].ToLowerInvariant() : "" };
        }
    }

    /// <summary>Общие ответы и записи в журнал для каналов команд.</summary>
    public static class AdminProtocol
    {
        public static string Unknown(string verb, IEnumerable<string> verbs)
        {
            return "неизвестная команда «" + verb + "»; команды: " + string.Join(", ", verbs);
        }

        /// <summary>Имя администратора для одной строки журнала: без управляющих символов.</summary>
        public static string ForLog(string admin)
        {
            // Newlines and other control characters are dropped so one value stays on one log
            // line; a name that is empty after that logs as "?".
            string s = new string((admin ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            return s == "" ? "?" : s;
        }
    }

    /// <summary>
    /// Канал команд: строка чата «#имя команда» от администратора сервера и файл
    /// &lt;config&gt;/&lt;guid&gt;.commands.txt. Ответ в чат уходит только приславшему — сообщением на экране.
    /// </summary>
    public static class AdminChannel
    {
        private const int CenterMessage = 2;

        private static string _name;
        /// <summary>
        /// Called as (command, player name, host name) and returns the reply text.
        /// </summary>
        private static Func<string, string, string, string> _handle;
        private static ManualLogSource _log;
        /// <summary>Экземпляр маршрутизатора, в котором зарегистрирован чат; новый — регистрируемся заново.</summary>
        private static ZRoutedRpc _rpc;

        public static void Register(string name, IEnumerable<string> verbs, Func<string, string, string, string> handle, ManualLogSource log)
        {
            _name = name;
            _handle = handle;
            _log = log;
            _log.LogInfo("Канал команд #" + name + ": " + string.Join(", ", verbs) + ".");
        }

        /// <summary>Каждый кадр: на сервере подписка на чат, как только есть маршрутизатор.</summary>
        public static void Tick()
        {
            // A new ZRoutedRpc instance differs from _rpc, so registration runs again for it.
            if (_handle == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || ZRoutedRpc.instance == _rpc) return;
            _rpc = ZRoutedRpc.instance;
            _rpc.Register<Vector3, int, string, string>("ChatMessage", OnChat);
        }

        private static void OnChat(long sender, Vector3 position, int type, string user, string text)
        {
            string prefix = "#" + _name;
            string line = (text ?? "").Trim();
            // For the name "hall": "#hall list" and "#HALL list" pass, "#hall" alone passes with
            // an empty command, and "#hallway" is ignored since 'w' is not whitespace.
            if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || (line.Length > prefix.Length && !char.IsWhiteSpace(line[prefix.Length]))) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return;
            string command = line.Substring(prefix.Length).Trim();
            // Refusals are only logged, and the non-admin gets no reply.
            if (!ZNet.instance.IsAdmin(peer.m_hostName))
            {
                _log.LogWarning(prefix + ": отказано — " + AdminProtocol.ForLog(peer.m_playerName) + " не администратор (" + AdminProtocol.ForLog(command) + ").");
                return;
            }
            _log.LogInfo(prefix + " " + AdminProtocol.ForLog(command) + " (" + AdminProtocol.ForLog(peer.m_playerName) + ").");
            string reply = _handle(command, peer.m_playerName, peer.m_hostName);
            // The reply goes to the sender's uid alone, not to everybody.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage", CenterMessage, reply);
        }

        /// <summary>Файл команд: читается и удаляется, каждая непустая строка — команда от имени файла.</summary>
        public static void CheckFile(string guid, string label, Func<string, string, string, string> handle)
        {
            string path = Path.Combine(Paths.ConfigPath, guid + ".commands.txt");
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            // Deleted right after reading, so the lines of one file run once.
            File.Delete(path);
            string admin = Path.GetFileName(path);
            // Lines are trimmed and blank ones skipped, and each reply is logged with the label.
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l != ""))
                _log.LogInfo(label + ": " + line + " — " + handle(line, admin, admin));
        }
    }
}
