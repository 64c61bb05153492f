/*
 * Plain data holder: user id, username and two premium flags.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace DallaRio
{
    public class DiscordUser { public string id, username; public bool premium, premiumConfigured; }
}
