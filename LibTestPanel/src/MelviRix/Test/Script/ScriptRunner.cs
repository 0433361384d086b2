/*
 * Declares a callback that receives a sender and a text message.
 */
namespace MelviRix.Test.Script
{
    public delegate void RunScriptMessageEventHandler(object sender, string message);
}
