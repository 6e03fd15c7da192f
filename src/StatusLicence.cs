/*
 * Declares StatusLicence, a plain enum with four members and no behaviour.
 */
using System.Security.Cryptography;

namespace AiObrada;

public enum StatusLicence { Ok, UskoroIstice, IsteklaMeko, IsteklaTvrdo }
