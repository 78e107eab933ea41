using System;

namespace Lanlara.Xml 
{
	//Указывает, что при обработке события за бки можно отменить событие
	public abstract class CancellableHandlerArgs :MarshalByRefObject
	{		
		/// <summary>
		/// Setting this to true tells the raiser to cancel the event.
		/// </summary>
		public Boolean Cancel = false;		
	}	
}
