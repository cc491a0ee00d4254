using System;
namespace PrireBex { public static class Protocol{ public static bool Run(ITransfer operation){bool prepared=false;try{operation.Prepare();prepared=true;operation.Deliver();operation.Debit();operation.Complete();return true;}catch(Exception e){if(prepared)operation.Hold(e);return false;}}}
public interface ITransfer{ void Prepare(); void Deliver(); void Debit(); void Complete(); void Hold(Exception e); }
}
