/*
 * Declares a disposable CAL connection that numbers, starts and stops transactions and delivers
 * raw results as byte arrays.
 */
namespace QuadaRo.MarketData.Interop.CAL
{
	public interface ICALConnectionInterop : System.IDisposable
	{
		uint GetNextTransactionIdentifier();
		uint GetVersion();
		void StartTransaction(uint id, string query);
		void StopTransaction(uint transactionId);
		void SilentConnect();
		void Disconnect();
		void Connect();
		System.IObservable<byte[]> ByteStream { get; }
	}
}
