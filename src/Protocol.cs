using System;
namespace PrireBex { public static class Protocol{ public static bool Run(ITransfer operation){bool delivered=false;try{operation.Prepare();delivered=true;operation.Deliver();operation.Debit();operation.Complete();return true;}catch(Exception e){if(delivered)operation.Hold(e);return false;}}}
public interface ITransfer{ void Prepare(); void Deliver(); void Debit(); void Complete(); void Hold(Exception e); }
}
