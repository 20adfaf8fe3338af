using System;
using System.Text;
using System.Text.RegularExpressions;
using AnalyzerGateway.C10.Constants;
using AnalyzerGateway.C10.Models;

namespace AnalyzerGateway.C10.Hl7
{
    /// <summary>
    /// Строит HL7 v2.x сообщения для C10A Urit
    /// </summary>
    public static class C10Hl7MessageBuilder
    {
        /// <summary>
        /// Построить OML_O33 (Order Message) для отправки заказа в анализатор
        /// </summary>
        public static byte[] BuildOmlO33(RequestPost order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));

            var sb = new StringBuilder();
            
            // MSH segment (Message Header)
            // Формат: дата+время + смещение таймзоны (+0300 = UTC+3)
            // 20260121150948+0300
            var now = DateTime.Now;
            string dateTimePart = now.ToString("yyyyMMddHHmmss");
            // Используем фиксированное смещение +0300 (C10A всегда использует этот формат)
            // Согласно документации: 20150523213410+0300
            string dateTime = dateTimePart + "+0300";
            // Hex form, e.g. UritId 4660 becomes "1234"; the parser reads MSA-2 back as hex first.
            var messageControlId = order.UritId.ToString("X"); // Hex формат
            
            // Форматируем имена: если null или пустое, используем пустую строку
            var animalName = EscapeHl7(order.NameOfAnimal ?? "");
            var ownerName = EscapeHl7(order.NameOfOwner ?? "");
            
            // MSH формат: MSH|^~\&||LAB|VCHECK C10||{datetime}||OML^O33^OML_O33|{urit_id_hex}|P|2.5.1|||NE||AL||UNICODE UTF-8|||LAB-28^IHE
            // MSH-7 должен быть просто datetime (YYYYMMDDHHmmss+HHMM), без дополнительного timestamp^HHMM!
            // В поле осталось только: datetime+0300, без дополнительного ^0300
            sb.AppendFormat("MSH|^~\\&||LAB|VCHECK C10||{0}||OML^O33^OML_O33|{1}|P|2.5.1|||NE||AL||UNICODE UTF-8|||LAB-28^IHE", 
                dateTime, messageControlId);
            sb.Append("\r");

            // PID segment (Patient Identification)
            // Формат: PID|||{patient_id}^^^^^Hospital||{pet_name}^^^^^^L||{birth_date}|{gender}|||||||||||||||{owner_name}|||||||||||||||Canine|Mixed
            var genderFormatted = FormatGender(order.Gender);
            var birthDateFormatted = FormatBirthDate(order.BirthDate);
            
            // Uuid goes into PID-3 as the first component; ParseOulR22 recovers it by cutting at
            // the first '^'.
            sb.AppendFormat("PID|||{0}^^^^^Hospital||{1}^^^^^^L||{2}|{3}|||||||||||||||{4}|||||||||||||||Canine|Mixed",
                order.Uuid ?? "", animalName, birthDateFormatted, genderFormatted, ownerName);
            sb.Append("\r");

            // PV1 segment (Patient Visit)
            // PV1||E|^3001||||... - optional, but included in example
            sb.Append("PV1||E|^3001||||Doctor");
            sb.Append("\r");

            // SPM segment (Specimen)
            // SPM|1|||Serum|||||||P^Patient^HL70369
            sb.Append("SPM|1|||Serum|||||||P^Patient^HL70369");
            sb.Append("\r");

            // SAC segment (Specimen Attribute)
            // SAC|||g55643
            sb.Append("SAC|||g55643");
            sb.Append("\r");

            // ORC segment (Order Control)
            // ORC|NW|{urit_id_hex}|12345^IHE_OM_OP^1.3.6.1.4.1.12559.11.1.2.2.4.4^ISO||IP||||{datetime}
            var orderControlId = order.UritId.ToString("X");
            sb.AppendFormat("ORC|NW|{0}|12345^IHE_OM_OP^1.3.6.1.4.1.12559.11.1.2.2.4.4^ISO||IP||||{1}", 
                orderControlId, dateTime);
            sb.Append("\r");

            // OBR segment (Observation Request)
            // OBR||{urit_id_hex}||DC001B^Comprehensive 17^VCHECK
            var observationControlId = order.UritId.ToString("X");
            sb.AppendFormat("OBR||{0}||DC001B^Comprehensive 17^VCHECK", observationControlId);
            sb.Append("\r");

            // OBX segments (Observation/Result) - возраст и вес
            // OBX|1|NM|^Age||{age}|Months|||||F||||||||||||||||||SCI
            // OBX|2|NM|^Weight||{weight}|kg|||||F||||||||||||||||||SCI
            // Если значения не переданы, используются значения по умолчанию
            var ageValue = !string.IsNullOrEmpty(order.Age) ? order.Age : "25";
            var weightValue = !string.IsNullOrEmpty(order.Weight) ? order.Weight : "5.4";
            
            sb.AppendFormat("OBX|1|NM|^Age||{0}|Months|||||F||||||||||||||||||SCI", ageValue);
            sb.Append("\r");
            sb.AppendFormat("OBX|2|NM|^Weight||{0}|kg|||||F||||||||||||||||||SCI", weightValue);
            sb.Append("\r");

            // Обернуть в MLLP: VT (0x0B) ... FS+CR (28+13)
            var messageContent = sb.ToString();
            var mllpWrapped = new StringBuilder();
            // MLLP framing: VT start byte, then FS and CR as the end block; RemoveMllpWrapper
            // strips exactly these.
            mllpWrapped.Append((char)C10Constants.MLLP_START); // VT
            mllpWrapped.Append(messageContent);
            mllpWrapped.Append((char)C10Constants.MLLP_END); // FS
            mllpWrapped.Append((char)C10Constants.MLLP_CR); // CR

            return Encoding.UTF8.GetBytes(mllpWrapped.ToString());
        }

        /// <summary>
        /// Построить ACK^R22^ACK (Acknowledgment) для подтверждения получения результата.
        /// </summary>
        public static byte[] BuildAckR22(string originalMessageId, string ackStatus = "AA")
        {
            var sb = new StringBuilder();

            var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");

            sb.AppendFormat(
                "MSH|^~\\&|VCHECK C10|LAB|LAB|VCHECK C10|{0}||ACK^R22^ACK|{1}|P|2.5.1",
                timestamp,
                originalMessageId);
            sb.Append("\r");

            sb.AppendFormat("MSA|{0}|{1}", ackStatus, originalMessageId);
            sb.Append("\r");

            // MLLP-обертка
            var messageContent = sb.ToString();
            var mllpWrapped = new StringBuilder();
            mllpWrapped.Append((char)C10Constants.MLLP_START); // VT (<VT>)
            mllpWrapped.Append(messageContent);
            mllpWrapped.Append((char)C10Constants.MLLP_END); // FS (<FS>)
            mllpWrapped.Append((char)C10Constants.MLLP_CR); // CR (<CR>)

            return Encoding.UTF8.GetBytes(mllpWrapped.ToString());
        }

        /// <summary>
        /// Экранировать в значении поля разделители HL7 (\F\, \S\, \T\, \R\, \E\) и переводы строк
        /// </summary>
        private static string EscapeHl7(string value)
        {
            return value.Replace("\\", "\\E\\").Replace("|", "\\F\\").Replace("^", "\\S\\").Replace("&", "\\T\\")
                .Replace("~", "\\R\\").Replace("\r", "\\X0D\\").Replace("\n", "\\X0A\\");
        }

        /// <summary>
        /// Форматировать Gender в формат C10A: Male, Female, Neutered Male, Spayed Female
        /// </summary>
        private static string FormatGender(string gender)
        {
            // Null, empty and any unknown value all map to "Male".
            if (string.IsNullOrEmpty(gender)) return "Male";

            // Преобразовать в формат C10A
            switch (gender.ToUpper())
            {
                case "M":
                    return "Male";
                case "F":
                case "FEMALE":
                    return "Female";
                case "NM":
                case "NEUTERED MALE":
                    return "Neutered Male";
                case "SF":
                case "SPAYED FEMALE":
                    return "Spayed Female";
                default:
                    return "Male"; // Default
            }
        }

        /// <summary>
        /// Форматировать BirthDate в формат C10A: YYYYMMDD
        /// </summary>
        private static string FormatBirthDate(string birthDate)
        {
            // Returns "" for empty or unparseable input; eight digits pass through unchanged, so
            // "20200115" stays as is.
            if (string.IsNullOrEmpty(birthDate)) return "";

            // Если уже в формате YYYYMMDD
            if (birthDate.Length == 8 && Regex.IsMatch(birthDate, @"^\d{8}$"))
            {
                return birthDate;
            }

            // Попытка парсинга
            if (DateTime.TryParse(birthDate, out var date))
            {
                return date.ToString("yyyyMMdd");
            }

            return "";
        }
    }
}
