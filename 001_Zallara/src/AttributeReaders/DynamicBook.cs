/*
 * Reads a book whose definition comes from a book.net.dll in the book's directory. When that file
 * exists, it raises the provider's configure-book event, creates a separate AppDomain based at the
 * executing assembly's folder, creates a BookLoader there and has it prepare the book. On success
 * the XML it returns is loaded into this reader and the book is marked valid. When the file is
 * absent the constructor does nothing and IsValidBook stays false.
 */
using System;
using System.IO;
using Archive;
using Catalogue.Publishing;
using Zallara.GalsaRen.Exceptions;
using Zallara.GalsaRen.Provider;
using Localization;

namespace AttributeReaders
{
	internal class DynamicBook : BookReader
	{
		private const string DerivingBookAssemblyName="book.net.dll";

		public DynamicBook(string publisherCode, string bookCode, string directory, FileProvider provider)
		{
			string derivingBookAssembly=System.IO.Path.Combine(directory, DerivingBookAssemblyName);
			
			if (File.Exists(derivingBookAssembly))
			{
				ConfigureBookEventArgs args=new ConfigureBookEventArgs(publisherCode, bookCode, provider.LanguageCode);
				provider.OnConfigureBook(args);
				AppDomain ad=null;
				LoadResult loadStatus=LoadResult.LoadSuccessful;
				try
				{
					// A separate domain lets the loaded assembly be dropped with AppDomain.Unload
					// in the finally block.
					ad=AppDomain.CreateDomain(GetType().FullName, null, System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), null, false);
					BookLoader derivingBookReaderLoader=ad.CreateInstanceAndUnwrap(GetType().Assembly.FullName, typeof(BookLoader).FullName) as BookLoader;
					loadStatus=derivingBookReaderLoader.PrepareBook(derivingBookAssembly, args);
					if (loadStatus==LoadResult.LoadSuccessful)
					{
						// get the xml
						string xml=derivingBookReaderLoader.BookXml;
						this.Load(xml);
						
						_isValidBook=true;
					}
				}
				catch (Exception ex)
				{
					// Any exception from creating the domain, preparing the book or Load is
					// wrapped in BookReadException, so the switch below runs only when nothing was
					// thrown.
					throw new BookReadException(InstallerStrings.Exception_DynamicBookReader_ReadingDynamicDerivedBook, ex);
				}
				finally
				{
					if (ad != null)
					{
						AppDomain.Unload(ad);
					}
				}
				// Aborted becomes CancelledException; Failed and any other status become
				// BookReadException with no inner exception.
				switch (loadStatus)
				{
					case LoadResult.LoadSuccessful:
						break;
					case LoadResult.LoadAborted:
						throw new CancelledException(InstallerStrings.Exception_DynamicBookReader_CancelledDynamicDerivedBook);
					default:
					case LoadResult.LoadFailed:
						throw new BookReadException(InstallerStrings.Exception_DynamicBookReader_ReadingDynamicDerivedBook);
				}
			}
		}

		public bool IsValidBook
		{
			get
			{
				return this._isValidBook;
			}
		}

		private bool _isValidBook;
	}
}
