/*
 * Holds a login name, a password and a flag named Plaintext.
 */
namespace IxbeNor.Android.Main
{
    public class AppLoginModel
    {
        public string LoginName { get; set; }
        public string Password { get; set; }
        public bool Plaintext { get; set; }
    }
}
