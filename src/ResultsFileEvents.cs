using System;

namespace Zensaro.CytoIVD.ResultsFile
{
	/// <summary>
	/// Event argument that carries informaiton for CEL file processing amd CHP file processing.
	/// </summary>
	public class ResultsFileEventArgs : EventArgs
	{

		/// <summary>
		/// Status Message.
		/// </summary>
		public string Message { get; set; }
	
		/// <summary>
		/// Exception behind an error event; may be left unset for plain progress messages.
		/// </summary>
		public Exception AppException { get; set; }
	
		/// <summary>
		/// Funciton contextural information
		/// </summary>
		public string FunctionInfo { get; set; }	
	
	}

	/// <summary>
	/// Deletegat to user defined event handler that receives that receives progrees and 
	/// operation compele status update events that occurs while callling APIs to process 
	/// CEL and CHP files.
	/// </summary>
	public delegate void ResultsFileProcessorEventHandler(object sender, ResultsFileEventArgs args);


}
