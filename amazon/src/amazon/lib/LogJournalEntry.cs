/*
 * An entry in a user action journal, holding nick, user and action plus its creation time, which
 * renders itself as JSON through LitJson.
 */
using System;
using Amazon.S3;
using Amazon.S3.Model;
using System.IO.Compression;
using LitJson;
using vim;

namespace amazon.lib
{
    //Запись журнала действий пользователя
    [System.Reflection.Obfuscation(Exclude = true)]
    class LogJournalEntry
    {
        public string nick;
        public string user;
        public string action;
        public static string ver = "v0.241";

        private DateTime date;

        public LogJournalEntry()
        {
            // DateTime.Now records local time at construction; it is only read back through
            // GetDate.
            date = DateTime.Now;
        }

        public DateTime GetDate() { return date; }

        public override string ToString()
        {
            return LitJson.JsonMapper.ToJson(this);
        }
    }
}
