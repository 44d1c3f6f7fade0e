/*
 * Provides the status texts as two fixed instances, Portuguese and English, and For chooses one
 * from a locale string. The setters are private, so only the static initializers fill them and
 * every caller shares the same objects. Many entries are fragments that carry their own spaces,
 * colon or parenthesis so they read correctly when joined: in English, CheckFailed + NoConnection
 * + NextTry + "5" + Minutes reads "not checked (no connection to the server), next try in 5 min".
 */
using System;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Licensing status texts in Portuguese and English.
    /// </summary>
    public sealed class LicenseMessages
    {
        public const string Portuguese = "pt_BR";
        public const string English = "en_US";

        public string SumActive { get; private set; }

        public string SumTrial { get; private set; }

        public string SumOff { get; private set; }

        public string SumChecking { get; private set; }

        public string DaysRemaining { get; private set; }

        public string HoursRemaining { get; private set; }

        public string Checking { get; private set; }

        public string TrialExpired { get; private set; }

        public string InvalidLicense { get; private set; }

        public string MACError { get; private set; }

        public string CheckFailed { get; private set; }

        public string NextTry { get; private set; }

        public string Minutes { get; private set; }

        public string ServerSaid { get; private set; }

        public string Confirming { get; private set; }

        public string NotValidated { get; private set; }

        public string NoConnection { get; private set; }

        public string HttpError { get; private set; }

        public string BadAnswer { get; private set; }

        public string IncompleteAnswer { get; private set; }

        public string InternalError { get; private set; }

        public string Invalid { get; private set; }

        public static LicenseMessages For(string locale)
        {
            // Null becomes empty, and trimming and lowercasing make "  EN_us" count as English.
            // Any other text, including "es" or empty, gives Portuguese.
            string normalized = (locale ?? string.Empty).Trim().ToLowerInvariant();
            return normalized.StartsWith("en") ? En : Pt;
        }

        /// <summary>
        /// The static fields are initialized before For can return them, so For never returns null.
        /// </summary>
        private static readonly LicenseMessages Pt = new LicenseMessages
        {
            SumActive = "Ativa",
            SumTrial = "Teste: ",
            SumOff = "Inativa",
            SumChecking = "Verificando",
            DaysRemaining = " dias",
            HoursRemaining = " h",
            Checking = "consultando o servidor",
            TrialExpired = "periodo de teste acabou",
            InvalidLicense = "licenca invalida",
            MACError = "licenca de outro processador",
            CheckFailed = "nao verificada (",
            NextTry = "), nova tentativa em ",
            Minutes = " min",
            ServerSaid = "servidor informou: ",
            Confirming = ", confirmando em ",
            NotValidated = "chave nao validada: ",
            NoConnection = "sem conexao com o servidor",
            HttpError = "servidor respondeu HTTP ",
            BadAnswer = "resposta invalida do servidor",
            IncompleteAnswer = "resposta incompleta do servidor",
            InternalError = "erro interno",
            Invalid = "Verifique a licenca. Suporte: support@license-server.example",
        };

        /// <summary>
        /// Has the same fields as the Portuguese set; for example, SumTrial + "12" + DaysRemaining
        /// reads "Trial: 12 days".
        /// </summary>
        private static readonly LicenseMessages En = new LicenseMessages
        {
            SumActive = "Active",
            SumTrial = "Trial: ",
            SumOff = "Inactive",
            SumChecking = "Checking",
            DaysRemaining = " days",
            HoursRemaining = " h",
            Checking = "contacting the server",
            TrialExpired = "trial period ended",
            InvalidLicense = "invalid license",
            MACError = "license of another processor",
            CheckFailed = "not checked (",
            NextTry = "), next try in ",
            Minutes = " min",
            ServerSaid = "server reported: ",
            Confirming = ", confirming in ",
            NotValidated = "key not validated: ",
            NoConnection = "no connection to the server",
            HttpError = "server answered HTTP ",
            BadAnswer = "invalid answer from the server",
            IncompleteAnswer = "incomplete answer from the server",
            InternalError = "internal error",
            Invalid = "Please check the license. Support: support@license-server.example",
        };
    }
}
