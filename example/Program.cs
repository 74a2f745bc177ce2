// The orchestration host's part (BizTalk, the host that calls SHL7Message, is not rebuilt): what it
// does with one message received from a relay, printing what each call returns.
//   SHL7Example.exe <HL7 file> <client IP> <user> <password> <operation>
// The operation is one of SHL7Message's: CreationDemandeService, ModificationDemandeService,
// AnnulationDemandeService, FusionDossiers, FermetureDemandeService, RenumerotationDossier,
// DebutNonDisponibilite, FinNonDisponibilite, ModificationPatient or RequeteExistante.
using System;
using System.Configuration;
using System.IO;
using SHL7Library;
using ZALNEZA.TELNORIA.Util;

namespace SHL7Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("SHL7Example.exe <HL7 file> <client IP> <user> <password> <operation>");
                return 1;
            }
            SHL7Message message = new SHL7Message();
            message.SetMessage(File.ReadAllText(args[0]).Replace("\r\n", "\r").Replace('\n', '\r'));
            message.SetIPClient(args[1]);
            message.SetUserName(args[2]);
            // The sender encrypts the password with the key that GetPassword decrypts with.
            message.SetPassword(CrypthographyHelper.EncryptString(args[3], "DECRYPTION_KEY_PLACEHOLDER"));
            message.SetMsmqInDate(DateTime.Now);

            message.SaveInMSMQ();
            Print("SaveInMSMQ", message.GetID());
            message.InitMessage();
            Print("InitMessage", message.GetMsmqOutDate());
            bool banned = message.IsBanned();
            Print("IsBanned", banned);
            if (banned)
                return 2;
            bool account = message.ValideCompte(ConfigurationManager.AppSettings["TELNORIAWebService_URL"]);
            Print("ValideCompte", account);
            if (!account)
            {
                // A client that sends with a wrong account is recorded for banning.
                message.CheckBanie();
                Print("CheckBanie", message.GetIPClient());
                return 3;
            }
            bool parsed = message.IsParsedMessage();
            Print("IsParsedMessage", parsed);
            if (!parsed)
            {
                message.ArchiveHL7Message(string.Empty, SHL7Message.MessageStatus.Erreur_Message_Non_Parsable, string.Empty, string.Empty);
                return 4;
            }
            string errors = message.GetResultAsXml();
            Print("GetResultAsXml", errors);
            if (errors != "<Errors />")
                message.SetError(errors);
            bool valid = message.IsValidMessage();
            Print("IsValidMessage", valid);
            string type = message.MessageType();
            Print("MessageType", type);
            if (!valid)
            {
                message.ArchiveHL7Message(type, SHL7Message.MessageStatus.Erreur_Message_Non_Valide, string.Empty, string.Empty);
                return 5;
            }
            object result = typeof(SHL7Message).GetMethod(args[4]).Invoke(message, new object[] { type });
            Print(args[4], result ?? "");
            Print("GetError", message.GetError());
            return 0;
        }

        private static void Print(string call, object result)
        {
            Console.WriteLine(call + ": " + result);
        }
    }
}
