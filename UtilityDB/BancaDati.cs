/*
 * Stores card payments in a local SQL Server Compact file, reads back the latest ones and signals
 * changes about once per second. UtilityDB is a single instance whose constructor creates the file
 * and table if they are missing. It then prepares one connection and two commands that are reused
 * on every call. ScriviPagamento and LeggiPagamentiRecenti take the same lock, and a write attempt
 * sets a flag that a timer thread checks, clears and reports through notificaNuovaRevisione.
 * InfoPagamento holds one payment and its validation, and InfoPagamentoEsteso adds the row id, the
 * timestamp and the formatted amount filled in when reading.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Text;
using System.Linq;
using System.IO;
using System.Timers;
using Timer = System.Timers.Timer;
using NLog;
using Logger = NLog.Logger;

namespace PagamentiMSMQ
{
	public class InfoPagamento
	{
		public string NomeVenditore {get; set;}

		public int IdVenditore {get; set;}

		public string NomeAcquirente {get; set;}

		public string NumeroCarta {get; set;}

		public int TipoCarta {get; set;}

		public double Importo {get; set;}

		/// <summary>
		/// Returns one of three fixed sample payments: the first when no Random is given, otherwise
		/// the one at index r.Next() % 3, so r.Next() returning 7 picks index 1.
		/// </summary>
		public static InfoPagamento Test(Random r = null)
		{
			var array = new InfoPagamento[] {
				new InfoPagamento {
					NomeVenditore = "ABC Costruzioni S.R.L.",
					IdVenditore = 1,
					NomeAcquirente = "Mario Rossi",
					NumeroCarta = "1234-7685-3324-4297",
					TipoCarta = 1,
					Importo = 123.50
				},
				new InfoPagamento {
					NomeVenditore = "Delta Mobili S.N.C.",
					IdVenditore = 3,
					NomeAcquirente = "Piero Verdi",
					NumeroCarta = "4324-6526-8636-24356",
					TipoCarta = 3,
					Importo = 260.0
				},
				new InfoPagamento {
					NomeVenditore = "S.E.T.I. Program",
					IdVenditore = 2,
					NomeAcquirente = "Carla Bianchi",
					NumeroCarta = "2874-3453-8209-5426",
					TipoCarta = 2,
					Importo = 54.65
				}
			};

			return array[ r == null ? 0 : ( r.Next() % array.Count() ) ];
		}

		/// <summary>
		/// Builds four lines ending in \n; the amount uses N2, so 123.5 prints with two decimals
		/// and culture-dependent separators.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(string.Format("Venditore: {0} (id: {1})\n", NomeVenditore, IdVenditore));
			sb.Append(string.Format("Acquirente: {0} \n", NomeAcquirente));
			sb.Append(string.Format("Carta di credito: {0} (tipo: {1})\n", NumeroCarta, TipoCarta));
			sb.Append(string.Format("Importo: {0:N2} Euro\n", Importo));

			return sb.ToString();
		}

		/// <summary>
		/// Throws a plain Exception for the first rule broken, checking fields in declaration
		/// order; names and card numbers made only of whitespace count as missing, TipoCarta must
		/// be 1, 2 or 3, and IdVenditore and Importo must be above zero. ScriviPagamento does not
		/// call it.
		/// </summary>
		public static void Controllo(InfoPagamento info)
		{
			if (info.NomeVenditore == null || info.NomeVenditore.Trim().Length == 0)
				throw new Exception("Il campo 'NomeVenditore' è obbligatorio.");
			
			if (info.IdVenditore <= 0)
				throw new Exception("Il campo 'IdVenditore' è obbligatorio e deve essere positivo.");
			
			if (info.NomeAcquirente == null || info.NomeAcquirente.Trim().Length == 0)
				throw new Exception("Il campo 'NomeAcquirente' è obbligatorio.");
			
			if (info.NumeroCarta == null || info.NumeroCarta.Trim().Length == 0)
				throw new Exception("Il campo 'NumeroCarta' è obbligatorio.");
			
			if (info.TipoCarta < 1 || info.TipoCarta > 3)
				throw new Exception("Il campo 'TipoCarta' è obbligatorio e deve essere compreso tra 1 e 3.");
			
			if (info.Importo <= 0)
				throw new Exception("Il campo 'Importo' è obbligatorio e deve essere positivo.");
		}
	}

	/// <summary>
	/// Filled by LeggiPagamentiRecenti, with Data and ImportoValuta already formatted as text;
	/// ToString puts an Id and Data line before the base text.
	/// </summary>
	public class InfoPagamentoEsteso : InfoPagamento
	{
		public int Id {get; set;}

		public string Data {get; set;}

		public string ImportoValuta {get; set;}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(string.Format("Id {0} del {1}\n", Id, Data));
			sb.Append(base.ToString());

			return sb.ToString();
		}
	}

	public sealed class UtilityDB
	{
		#region singleton

		/// <summary>
		/// Built during type initialization, so the constructor's database work runs on first use
		/// of UtilityDB, and an exception there surfaces as TypeInitializationException.
		/// </summary>
		private static readonly UtilityDB _instance = new UtilityDB();

		public static UtilityDB Instance 
		{
			get 
			{
				return _instance;
			}
		}

		#endregion

		#region notifica di modifica del DB

		/// <summary>
		/// Raised on the timer's thread, not the writer's, at most once per tick.
		/// </summary>
		public event EventHandler notificaNuovaRevisione;

		/// <summary>
		/// Guarded by mutexModifica because the timer thread and writers touch it concurrently; it
		/// starts true, so the first tick notifies even before any write.
		/// </summary>
		public bool DbModificato
		{
			get
			{
				lock ( mutexModifica )
				{
					return flagDbModificato;
				}
			}
			
			set
			{
				lock ( mutexModifica )
				{
					flagDbModificato = value;
				}
			}
		}
		
		/// <summary>
		/// Called from ScriviPagamento while mutex is held, so mutexModifica is taken nested inside
		/// it.
		/// </summary>
		private void NuovaRevisione()
		{
			lock ( mutexModifica )
			{
				flagDbModificato = true;
			}
		}

		#endregion


		#region variabili

		private Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Shared by both commands and left open after first use; the methods that use it do so
		/// under mutex.
		/// </summary>
		private SqlCeConnection conn = null;

		private SqlCeCommand cmdScrittura = null;

		private SqlCeCommand cmdLettura = null;

		private object mutex = new object();

		private bool flagDbModificato = true;

		private object mutexModifica = new object();

		/// <summary>
		/// Fires EseguiNotifica every 1000 ms on a pool thread once enabled in the constructor.
		/// </summary>
		private Timer timerNotifica = new Timer( 1000 /* ms */ );

		#endregion

		#region proprietà

		public string NomeFile
		{
			get
			{
				var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

				// Plain concatenation with a backslash, placing Pagamenti.sdf directly in the
				// user's local application data folder.
				return path + @"\Pagamenti.sdf";
			}
		}

		private string ConnStr
		{
			get
			{
				// Case Sensitive=True makes string comparisons in this database case-sensitive.
				return string.Format(@"Data Source={0}; Case Sensitive=True;", NomeFile);
			}
		}

		#endregion

		#region costruzione-distruzione

		private UtilityDB()
		{
			timerNotifica.Elapsed += new ElapsedEventHandler(EseguiNotifica);			
			timerNotifica.Enabled = true;

			lock (mutex)
			{
				// Called without deletion, so an existing file and its rows are kept and only a
				// missing file is built.
				Crea();

				conn = new SqlCeConnection(ConnStr);

				cmdScrittura = new SqlCeCommand(
					"INSERT INTO Pagamenti(NomeVenditore, IdVenditore, NomeAcquirente, NumeroCarta, TipoCarta, Importo) " +
					"VALUES (@NomeVenditore, @IdVenditore, @NomeAcquirente, @NumeroCarta, @TipoCarta, @Importo)",
					conn);

				// Types and sizes mirror the columns created in Crea: NVARCHAR 50, 50 and 30,
				// SMALLINT for the card type.
				cmdScrittura.Parameters.Add(new SqlCeParameter("@NomeVenditore", SqlDbType.NVarChar, 50));
				cmdScrittura.Parameters.Add(new SqlCeParameter("@IdVenditore", SqlDbType.Int));
				cmdScrittura.Parameters.Add(new SqlCeParameter("@NomeAcquirente", SqlDbType.NVarChar, 50));
				cmdScrittura.Parameters.Add(new SqlCeParameter("@NumeroCarta", SqlDbType.NVarChar, 30));
				cmdScrittura.Parameters.Add(new SqlCeParameter("@TipoCarta", SqlDbType.SmallInt));
				var par = new SqlCeParameter("@Importo", SqlDbType.Decimal);
				// Precision 9 with scale 2 leaves seven integer digits, so the largest storable
				// amount is 9,999,999.99.
				par.Precision = 9; par.Scale = 2;
				cmdScrittura.Parameters.Add(par);

				// Yields at most the 20 highest IDs, newest first; the column order fixes the
				// ordinals read in LeggiPagamentiRecenti.
				cmdLettura = new SqlCeCommand(
					"SELECT TOP 20 NomeVenditore, IdVenditore, NomeAcquirente, NumeroCarta, TipoCarta, Importo, ID, Data " +
					"FROM Pagamenti " +
					"ORDER BY ID DESC",
					conn);
			}
		}
		#endregion

		#region crea

		/// <summary>
		/// With eliminaSePresente false, an existing file is kept as it is. Every exception is
		/// logged and reaches the caller; from the constructor, UtilityDB.Instance then throws.
		/// </summary>
		public void Crea(bool eliminaSePresente = false)
		{
			try
			{
				logger.Trace("Creazione DB in corso...");

				if ( File.Exists(NomeFile) )
				{
					if ( !eliminaSePresente )
						return;

					File.Delete(NomeFile);
				}

				var engine = new SqlCeEngine(ConnStr);

				using ( engine )
				{
					engine.CreateDatabase();
				}

				// This local connection is closed by its using block, separate from the shared
				// field opened later.
				var conn = new SqlCeConnection(ConnStr);

				using ( conn )
				{
					conn.Open();

					// ID is an identity from 1 and Data defaults to the insert time, which is why
					// the INSERT supplies neither.
					var cmd = new SqlCeCommand(
						"CREATE TABLE Pagamenti (" + 
						"ID INT NOT NULL IDENTITY (1, 1), " +
						"Data DATETIME DEFAULT GETDATE(), " +
						"NomeVenditore NVARCHAR(50) NOT NULL, " +
						"IdVenditore INT NOT NULL, " +
						"NomeAcquirente NVARCHAR(50) NOT NULL, " +
						"NumeroCarta NVARCHAR(30) NOT NULL, " +
						"TipoCarta SMALLINT NOT NULL, " +
						"Importo NUMERIC(9, 2) NOT NULL, " +
						"CONSTRAINT pk_Pagamenti PRIMARY KEY (ID))",
						conn);

					using ( cmd )
					{
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch (Exception e)
			{
				logger.Error(e);
				throw;
			}
		}

		#endregion

		#region ScriviPagamento

		/// <summary>
		/// Returns true only if the INSERT ran; errors, including a failed open, are logged and
		/// give false instead of throwing.
		/// </summary>
		public bool ScriviPagamento(InfoPagamento inf)
		{
			bool result = false;

			lock ( mutex )
			{
				try
				{
					if ( conn.State != ConnectionState.Open )
						conn.Open();

					cmdScrittura.Parameters["@NomeVenditore"].Value = inf.NomeVenditore;
					cmdScrittura.Parameters["@IdVenditore"].Value = inf.IdVenditore;
					cmdScrittura.Parameters["@NomeAcquirente"].Value = inf.NomeAcquirente;
					cmdScrittura.Parameters["@NumeroCarta"].Value = inf.NumeroCarta;
					cmdScrittura.Parameters["@TipoCarta"].Value = inf.TipoCarta;
					cmdScrittura.Parameters["@Importo"].Value = inf.Importo;

					try
					{
						cmdScrittura.ExecuteNonQuery();

						logger.Trace("Record salvato nel database SQL.");

						result = true;
					}
					catch ( Exception e )
					{
						logger.Error(e);
					}
					
					// Runs whether or not the insert succeeded; it is skipped only when opening
					// the connection or setting parameters threw.
					NuovaRevisione();
				}
				catch ( Exception e )
				{
					logger.Error(e);
				}
			}

			return result;
		}

		#endregion

		#region LeggiPagamentiRecenti

		/// <summary>
		/// Unlike ScriviPagamento, errors from opening or reading reach the caller; an empty table
		/// gives an empty array.
		/// </summary>
		public InfoPagamentoEsteso[] LeggiPagamentiRecenti()
		{
			lock ( mutex )
			{
				List<InfoPagamentoEsteso> pagamenti = new List<InfoPagamentoEsteso>();

				if ( conn.State != ConnectionState.Open )
					conn.Open();

				using ( var reader = cmdLettura.ExecuteReader() )
				{
					while ( reader.Read() )
					{
						var inf = new InfoPagamentoEsteso();

						inf.NomeVenditore = reader.GetString(0);
						inf.IdVenditore = reader.GetInt32(1);
						inf.NomeAcquirente = reader.GetString(2);
						inf.NumeroCarta = reader.GetString(3);
						// SMALLINT is read with GetInt16 and widened to int, and the NUMERIC
						// amount arrives as decimal before conversion to double.
						inf.TipoCarta = reader.GetInt16(4);
						inf.Importo = (double)reader.GetDecimal(5);
						inf.Id = reader.GetInt32(6);
						inf.Data = reader.GetDateTime(7).ToString("dd/MM/yyyy HH:mm:ss");
						// N2 follows the current culture, so 260.0 becomes 260.00 EUR under an
						// English culture.
						inf.ImportoValuta = string.Format("{0:N2} EUR", inf.Importo);

						pagamenti.Add(inf);
					}
				}

				return pagamenti.ToArray();
			}
		}
		#endregion

		#region eventi

		private void EseguiNotifica(object sender, ElapsedEventArgs e)
		{
			if ( DbModificato )
			{
				// The flag is cleared before the handlers run. A write that sets it while handlers
				// are still running is signalled on the next tick.
				DbModificato = false;

				// Copying the delegate first stops an unsubscribe on another thread from leaving
				// it null between the check and the call.
				var handler = notificaNuovaRevisione;

				if ( handler != null )
					handler(this, EventArgs.Empty);
			}
		}

		#endregion
	}
}
