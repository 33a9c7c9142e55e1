/*
 * Emulates a bank dialog in the style of HBCI for a scraped web banking site. Request and response
 * segments are built locally, and the bank's answers are acknowledgement segments the class makes
 * up itself. BeginDialog loads the bank parameter segments embedded for the concrete subclass and
 * copies them into the contact. It then assembles HKIDN and HKVVB, calls the Login hook and fills
 * in the acknowledgements. Execute takes one order segment and resolves the account and the
 * matching parameter segment. It checks the order with VerifyOrderParameters and dispatches to a
 * virtual Execute* hook, which the subclass overrides; the base hooks throw NotSupportedException.
 * The TAN path runs through RequestSecureAnswer, FinishTwoStepTransaction and FinishTanOrder,
 * which share contact, security, the Dialog and the bankParametersProcessed and
 * waitingForSecureAnswer flags. Disconnect calls Logout and always ends with Reset.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Net;
using HtmlAgilityPackExtensions;
using HtmlAgilityPack;
using DDBAC.Net;
using DDBAC.Net.Swift;
using Collections.KeyValue;
using Reporting.Errors;

namespace DDBAC.Web.Scraper 
{
	/// <summary>
	/// Of the IDialog members, LockContact, ChangePin, ChangeKeys, SuspendDialog and ResumeDialog
	/// throw NotSupportedException here, so a subclass must override them to offer those
	/// operations.
	/// </summary>
	public class BACWebScraper : HtmlWebScraper, IDialog
	{
		/// <summary>
		/// Shared error key for the KeyValueExceptions raised by validation and the TAN flow. It is
		/// also the message of the plain Exception that FinishTanOrder throws when no TAN is
		/// present.
		/// </summary>
		private const string HBCI_ERROR = "DDBAC.Err.-3";

		/// <summary>
		/// When this is null, RequestSecureAnswer asks for the TAN itself through
		/// BACBanking.DialogDataProvider. When it is set, BeginDialog, Execute and Disconnect sign
		/// messages with its contact, and Execute advances its message sequence number.
		/// </summary>
		private BACDialog mDialog = null;
		public BACDialog Dialog 
		{
			get 
			{
				return mDialog;
			}
			set 
			{
				mDialog = value;
			}
		}
		
		/// <summary>
		/// A null value marks an anonymous session, which HasNoSecurity reports. In that case
		/// BeginDialog skips HKIDN, the signature and Login, and Disconnect skips Logout. Execute
		/// and Disconnect overwrite it with Dialog.Security when a dialog contact exists.
		/// </summary>
		private IBACSecurity mSecurity = null;
		protected IBACSecurity security
		{
			get 
			{
				return mSecurity;
			}
			set 
			{
				mSecurity = value;
			}
		}
		
		/// <summary>
		/// Set by BeginDialog. Execute, RequestSecureAnswer, VerifyTwoStepParameters and
		/// ExecuteHKSPA dereference it, so a dialog must be begun before those paths run.
		/// </summary>
		protected BACContact contact = null;
		/// <summary>
		/// Tells FinishTanOrder whether ProcessHKVVB has already run. BeginDialog sets it after a
		/// login that succeeded without a pending TAN. Otherwise FinishTanOrder runs ProcessHKVVB
		/// once the TAN has been accepted and then sets it.
		/// </summary>
		private bool bankParametersProcessed = false;
		/// <summary>
		/// Balance segments that ExecuteHKSAL answers from, matched by bank code and account
		/// number. BeginDialog clears the collection at the start of every dialog.
		/// </summary>
		internal BACSegments balanceSegments;
		/// <summary>
		/// Set when a TAN is needed and a Dialog exists, so the caller must supply the TAN later.
		/// FinishTwoStepTransaction clears it before calling the implementation, so it is also
		/// cleared when that call fails.
		/// </summary>
		protected bool waitingForSecureAnswer = false;
		/// <summary>
		/// Lazily filled by SessionTimeout; null means the configuration has not been read yet.
		/// </summary>
		private int? sessionTimeout = null;

		/// <summary>
		/// Runs once per process before the first use of the type. It calls
		/// Tools.PrepareHttpRequest only when ServicePointManager has no certificate validation
		/// callback, so a callback that is already registered stays in place.
		/// </summary>
		static BACWebScraper() 
		{
			if (System.Net.ServicePointManager.ServerCertificateValidationCallback == null)
				DDBAC.Net.Tools.PrepareHttpRequest();
		}
        #region Constants

		internal static readonly DateTime MinimumDate = new DateTime (1980, 1, 1);
		internal static readonly decimal MaximumAmount = 99999999999999;

        #endregion

        #region Constructors

		/// <summary>
		/// Takes the HTTP timeout from BACConfig and the trace ticket from BACBanking at
		/// construction. balanceSegments starts empty.
		/// </summary>
		public BACWebScraper() 
		{
			balanceSegments = new BACSegments();
            HtmlWeb.Timeout = BACConfig.Timeout;
			Ticket = BACBanking.Ticket;
		}
        #endregion

		/// <summary>
		/// Used throughout as the test for an anonymous session, which is one without an
		/// IBACSecurity.
		/// </summary>
		internal bool HasNoSecurity()
        {
            return security == null;
        }

        #region SNA

        /// <summary>
        /// Hook that receives the HKVVB transaction after a login that succeeded with no TAN
        /// pending. It is called from BeginDialog, or from FinishTanOrder once the TAN has been
        /// accepted. The default does nothing.
        /// </summary>
        protected virtual void ProcessHKVVB(BACTransaction transHKVVB) { }

        /// <summary>
        /// Hook that performs the actual web login for the message holding HKIDN and HKVVB. If it
        /// leaves HKIDN's acknowledgement null, BeginDialog supplies a 0020 answer afterwards.
        /// </summary>
        protected virtual void Login(BACMessage message) { }

		/// <summary>
		/// Describes the single PIN input the caller must collect. Name, length limits and whether
		/// it is numeric are looked up in BACSecurityMediaDetail under a medium id derived from the
		/// scraper's type.
		/// </summary>
		public virtual List<ParameterInfo> Parameters
		{
			get 
			{
				List<ParameterInfo> list = new List<ParameterInfo>();
				// With the default ToString this is the full type name. The namespace prefix is
				// stripped so that only the class name enters the medium id.
				string strScraperText = ToString();
				if (strScraperText.StartsWith("DDBAC.Web.Scraper."))
					strScraperText = strScraperText.Substring("DDBAC.Web.Scraper.".Length);
				// Example: a subclass DDBAC.Web.Scraper.Foo gives "Foo" and the medium id "S1Foo".
				string strMediumId = "S1" + strScraperText;
				
				ParameterInfo parameter = new ParameterInfo();
				parameter.ID = "PIN";
				parameter.Name = BACSecurityMediaDetail.GetPinRequirements(strMediumId);
				// Falls back to the ID "PIN" when no requirements text is known for the medium.
				if (String.IsNullOrEmpty(parameter.Name))
					parameter.Name = parameter.ID;
				parameter.MinLength = BACSecurityMediaDetail.GetMinPinLength(strMediumId);
				parameter.MaxLength = BACSecurityMediaDetail.GetMaxPinLength(strMediumId);
				parameter.IsPassword = true;
				parameter.ShowCrypted = true;
				// A PIN restricted to digits is declared as a number; any other PIN is declared as
				// free text.
				if (BACSecurityMediaDetail.IsPinOnlyNumeric(strMediumId))
					parameter.Type = ParameterType.Number;
				else
					parameter.Type = ParameterType.String;
				list.Add(parameter);

				return list;
			}
		}


		/// <summary>
		/// Returns one TransactionInfo per embedded bank parameter segment. Because bpdSegments is
		/// new and empty, RetrieveBPDs loads the resource again on every call.
		/// </summary>
		public virtual List<TransactionInfo> Transactions
		{
			get
			{
				List<TransactionInfo> list = new List<TransactionInfo>();
				BACSegments bpdSegments = new BACSegments();
				RetrieveBPDs(ref bpdSegments);
				foreach(BACSegment pBpdSegment in bpdSegments)  
				{
					list.Add(new TransactionInfo(pBpdSegment));
				}
				return list;
			}
		}

		/// <summary>
		/// Shorthand for BeginDialog with a NewClosed dialog, no transport and no customer ID.
		/// </summary>
		public virtual BACMessage Connect (BACContact contact, IBACSecurity security)
		{
			return BeginDialog(BACDialogTypes.NewClosed, contact, security, null, null);
		}

		/// <summary>
		/// Builds the opening message and fakes the bank's answers. The steps are: load the bank
		/// parameters, add HKIDN (only with security) and HKVVB, optionally request HKTAN and a
		/// signature, let Login work on the message, then evaluate the result and fill in the
		/// acknowledgements. A KeyValueException ends in a message whose acknowledgement reports
		/// the failure. ReportingException is wrapped in a BACException, and every other exception
		/// is rethrown.
		/// </summary>
		public virtual BACMessage BeginDialog (BACDialogTypes aDialogType, BACContact aContact, IBACSecurity aSecurity, IBACTransport aTransport, string sCustomerID)
		{
			this.contact = aContact;
			this.security = aSecurity;
			// Balances that ProcessHKVVB stored for an earlier dialog are dropped.
			this.balanceSegments.Clear ();
			BACMessage message = new BACMessage ();
			BACTransaction hkidn = null;
			BACTransaction hkvvb = null;
			
			try {
				BACSegments bpdSegments = new BACSegments ();
				RetrieveBPDs (ref bpdSegments);
				// Copies the parameters into the contact only if it has none yet. The result is
				// true when a HITANS segment of version 6 is present.
				bool useHKTAN = ApplyBankData(bpdSegments);

				// hkidn stays null for anonymous sessions. Every later use of it is guarded by the
				// same HasNoSecurity test.
				if (!HasNoSecurity ())
					hkidn = message.AddTransaction (AssembleHKIDN (this.contact));
				hkvvb = message.AddTransaction (AssembleHKVVB (this.contact));

                // The HKTAN authentication is attached only when the bank parameters offer HITANS
                // version 6 and a login takes place.
                if (useHKTAN && !HasNoSecurity()) {
					message.SupplyAuthenticationHKTAN ("HKIDN", null, this.contact);
				}

				if (!HasNoSecurity() && this.Dialog != null && this.Dialog.Contact != null)
					message.AddSignature (this.Dialog, this.Dialog.Contact, this.security, BACSignerRole.Issuer);

				if (this.m_aTicket != null) 
				{
					if (aContact != null)
						this.m_aTicket.Trace (BACMonitorTraceLevel.Transfer, BACTrace.TransformXml(aContact.SaveToXml ()));
					this.m_aTicket.TraceMessage (message, "Sending message");
					// In simulation mode, a response is selected here if none is queued yet,
					// before Login runs.
					if (this.m_aTicket.Simulation != null && this.m_aTicket.Simulation.NextResponseData == null)
						this.m_aTicket.Simulation.SelectNextResponse (false);
				}
				// The bank parameters become HKVVB's response segments. The BACTwoStepProcedures
				// built from those segments below therefore lists the procedures the parameters
				// declare.
				foreach (BACSegment segmentCopy in bpdSegments) 
				{
					hkvvb.ResponseSegments.Add (segmentCopy);
				}

                if (!HasNoSecurity())
                {
					// Login may set acknowledgements; a missing HKIDN answer defaults to "0020 Ok"
					// afterwards.
					Login (message);
					if (hkidn.Acknowledgement == null)
						hkidn.Acknowledgement = Acknowledgement ("RMS", "0020", "Ok");

					BACEvaluateResult evaluateResult = message.Evaluate ();
					// When a TAN is still expected, HKVVB is left unprocessed here. FinishTanOrder
					// handles it after the TAN arrives, because bankParametersProcessed is still
					// false at that point.
					if (evaluateResult.Success() && evaluateResult.IsTanExpected() == false) {
						ProcessHKVVB(hkvvb);

						bankParametersProcessed = true;
						if (hkvvb.Acknowledgement == null) {
							string[,] responses = {{"0020", "Informationen fehlerfrei entgegengenommen"},
						{"0020", "In Ordnung"}
					};
							BACTwoStepProcedures procedures = new BACTwoStepProcedures (hkvvb.ResponseSegments);
							hkvvb.Acknowledgement = BuildAcknowledgementWithProcedures (procedures, responses);
						}
					}
				}

				// Whatever Login or the steps above did not acknowledge gets a generic "message
				// received" answer.
				if (message.Acknowledgement == null) 
				{
					message.Acknowledgement = Acknowledgement ("RMG", "0020", "Nachricht erhalten");
				}

				// Renumbering happens last, after every segment has been added.
				message.RenumberSegments ();
			} catch (KeyValueException pe) {
				// A KeyValueException does not escape. Its pairs become HKIDN's acknowledgement
				// when HKIDN exists, the message gets RMG 9999, and the message is returned
				// normally.
				if (Ticket != null)
					Ticket.Trace(BACMonitorTraceLevel.Error, "BeginDialog", pe);
				if (hkidn != null) 
					hkidn.Acknowledgement = Acknowledgement ("RMS", pe.Pairs ());
				message.Acknowledgement = Acknowledgement ("RMG", "9999", " fehlgeschlagen");
			} 
			catch (ReportingException ex)
			{
				string errMsg = string.Format("Processing problem:" + System.Environment.NewLine + 
					"{0}" + System.Environment.NewLine, ex.Message);
				throw new BACException(this.Ticket, errMsg, ex) 
				{ErrorCustomerText = "Ein Verarbeitungsfehler ist aufgetreten"};
			}
            catch (WebException)
            {
                // Network errors are rethrown without a trace entry, unlike other exceptions.
                throw;
            }
			catch(Exception ex) 
			{
                if (Ticket != null) Ticket.Trace (BACMonitorTraceLevel.Error, String.Empty, ex);
				throw;
			}

			if (this.m_aTicket != null)
				this.m_aTicket.TraceMessage(message, "Received message");
			return message;
		}

		/// <summary>
		/// Keeps bank data the contact already has. For example, a contact with 5 stored segments
		/// is left unchanged even if the resource differs.
		/// </summary>
		private bool ApplyBankData(BACSegments bankSegments)
		{
			if (contact.BankData.Count == 0)
			{
				foreach (BACSegment segment in bankSegments)
				{
					contact.BankData.Add(segment);
				}
			}
			return bankSegments.FindSegmentType("HITANS", 6) != -1;
		}

		/// <summary>
		/// Hook used by BuildAcknowledgementWithProcedures to filter security functions offered for
		/// login; the default accepts all of them.
		/// </summary>
		protected virtual bool IsPossibleAuthenticationForLogin(int nSecurityFunction)
		{
			return true;
		}

		/// <summary>
		/// Answers an initialisation message. Every HKVVB gets codes 0010 and 3050. For anonymous
		/// dialog types these are all it gets; other dialogs also get the parameter row listing the
		/// two-step procedures. The message as a whole gets 0000 "Dialog initialisiert".
		/// </summary>
		internal void AcknowledgeTransactions(BACMessage message, BACDialogTypes dialogType)
		{
			foreach (BACTransaction transaction in message.Transactions)
			{
				if (transaction.OrderSegment.Type == "HKVVB")
				{
					string[,] responses = { { "0010", "Nachricht entgegengenommen" }, { "3050", "UPD nicht mehr aktuell" } };
					if (dialogType == BACDialogTypes.Anonymous || dialogType == BACDialogTypes.AnonymousClosed)
					{
						transaction.Acknowledgement = Acknowledgement("RMS", responses);
					}
					else
					{
						BACTwoStepProcedures procedures = new BACTwoStepProcedures(transaction.ResponseSegments);
						transaction.Acknowledgement = BuildAcknowledgementWithProcedures(procedures, responses);
					}
				}
			}
			message.Acknowledgement = Acknowledgement("RMG", "0000", "Dialog initialisiert");
		}
		#endregion

		#region Post process result

		/// <summary>
		/// Returns the Auftragsreferenz of the first HKTAN transaction, or null when the message
		/// holds none.
		/// </summary>
		internal string FindFirstOrderValue (BACMessage message) 
		{
			foreach (BACTransaction trans in message.Transactions) 
			{
				if (trans.OrderSegment.Type == "HKTAN") 
				{
					return trans.OrderSegment.GetDEString ("Auftragsreferenz", 1);
				}
			}
			return null;
		}

		#endregion

		#region Authentication methods and segments

		/// <summary>
		/// Handles an HKTAN order after the user entered the TAN. It reads the plain TAN from the
		/// first signature, hands it to FinishTwoStepTransaction, and on success processes HKVVB if
		/// that has not happened yet. It then adds a HITAN with TanProcess 2 to an HKTAN
		/// transaction.
		/// </summary>
		private BACMessage FinishTanOrder (BACMessage answerMessage) 
		{
			string plainTan = answerMessage.Signatures[0].SignatureValueSegment["SecureTAN", "PlainTan"] as string;
			// A missing or empty TAN throws a plain Exception, which Execute's general catch
			// traces and rethrows.
			if (string.IsNullOrEmpty (plainTan)) 
			{
				throw new Exception (HBCI_ERROR);
			}

			BACSecureString secTan = new BACSecureString (plainTan);
			// In simulation mode, queued responses are skipped up to the next response before the
			// TAN is submitted.
			if (this.Ticket != null && this.Ticket.Simulation != null)
				this.Ticket.Simulation.SkipUntilNextResponse ();
			answerMessage = FinishTwoStepTransaction (answerMessage, secTan);
			
			BACEvaluateResult evaluateResult = answerMessage.Evaluate ();
			if (!evaluateResult.IsTanExpected () && evaluateResult.Success ()) 
			{
				// The first transaction of the message FinishTwoStepTransaction returned; that
				// message may differ from the one passed in.
				BACTransaction transaction = answerMessage.Transactions[0];
				if (!bankParametersProcessed) 
				{
					ProcessHKVVB (transaction);

					bankParametersProcessed = true;
					if (transaction.Acknowledgement == null) {
						BACTwoStepProcedures procedures = new BACTwoStepProcedures (transaction.ResponseSegments);
						string[,] responses = {{"0020", "Informationen fehlerfrei entgegengenommen"},
					{"0020", "In Ordnung"}
					};
						transaction.Acknowledgement = BuildAcknowledgementWithProcedures (procedures, responses);
					}

					if (answerMessage.Acknowledgement == null) {
						answerMessage.Acknowledgement = Acknowledgement ("RMG", "0020", "Nachricht erhalten");
					}
				}
				if (transaction.OrderSegment.Type == "HKTAN") 
				{
					BACSegment checkedSegment = new BACSegment ("HITAN", 6);
					checkedSegment["TanProcess", 1] = 2;
					transaction.ResponseSegments.Add (checkedSegment);
				}
			}

			return answerMessage;
		}
		#endregion

		#region Acknowledgement with procedures

		/// <summary>
		/// Builds an RMS acknowledgement from the given rows. When two-step procedures exist, it
		/// adds an "AuthTan" row whose parameters list the accepted security functions. For
		/// example, with two rows and procedures 900 and 910 both accepted, the array has 3 rows
		/// and the group "Response3" gets Parameter1=900 and Parameter2=910. The group name assumes
		/// each earlier text wraps to a single 80-character line.
		/// </summary>
		internal BACSegment BuildAcknowledgementWithProcedures (BACTwoStepProcedures twoStepProcedures, string[,] response) 
		{
			if (twoStepProcedures == null || twoStepProcedures.Count == 0) 
			{
				return Acknowledgement ("RMS", response);
			} 
			else 
			{
				int length = response.GetLength (0);
				// The copy has only two columns, so Acknowledgement writes no parameters; they are
				// set on the segment afterwards.
				string[,] array = new string[length + 1, 2];
				for (int i = 0; i < length; i++) 
				{
					array[i, 0] = response[i, 0];
					array[i, 1] = response[i, 1];
				}
				array[length, 0] = "AuthTan";
				array[length, 1] = "Hangover on card reader or order a mobileTAN";
				BACSegment segment = Acknowledgement ("RMS", array);
				int parameterNumber = 1;
				length++;
				foreach (BACTwoStepProcedure twoStepProcedure in twoStepProcedures) 
				{
					// Subclasses can filter procedures here. parameterNumber only advances for
					// accepted procedures, so the parameters stay contiguous.
					if (this.IsPossibleAuthenticationForLogin (twoStepProcedure.SecurityFunction)) 
					{
						segment["Response" + length.ToString (), "Parameter" + parameterNumber++] = twoStepProcedure.SecurityFunction;
					}
				}
				return segment;
			}
		}
		#endregion

		#region Challenge

		/// <summary>
		/// Request a secure answer for the transaction of the given order segment type
		/// </summary>
		/// <param name="message">Message to use</param>
		/// <param name="question">Question</param>
		/// <param name="orderSegmentType">Order segment type of the final transaction</param>
		/// <param name="reference">Reference</param>
		protected void RequestSecureAnswer(BACMessage message, string question, string orderSegmentType, string reference)
		{
			// Visits transactions in order. Each HKVVB met before the target gets 0010 plus the
			// procedure row. The first transaction of orderSegmentType then receives the TAN
			// request and the loop stops, so later transactions are left untouched. If no
			// transaction matches, only the HKVVB acknowledgements change.
			foreach (BACTransaction transaction in message.Transactions)
			{
				if (transaction.OrderSegment.Type == "HKVVB")
				{
					BACTwoStepProcedures procedures = new BACTwoStepProcedures(transaction.ResponseSegments);
					transaction.Acknowledgement = BuildAcknowledgementWithProcedures(procedures, new string[,] { { "0010", "Nachricht entgegengenommen" } });
				}
				if (transaction.OrderSegment.Type == orderSegmentType)
				{
					RequestSecureAnswer(transaction, question, reference, null, null);
					return;
				}
			}
		}

		/// <summary>
		/// Request a secure answer [TAN, SID, ...] or chipTAN - final transaction specified
		/// </summary>
		/// <param name="transaction">Transaction to use</param>
		/// <param name="question">Question</param>
		/// <param name="reference">Reference</param>
		protected void RequestSecureAnswer(BACTransaction transaction, string question, string reference, string challengeHHDUC)
		{
			// Forwards a chipTAN challenge string without a photoTAN.
			RequestSecureAnswer(transaction, question, reference, null, challengeHHDUC);
		}
		
		/// <summary>
		/// Request a secure answer [TAN, SID, ...] or photoTan - final transaction specified
		/// </summary>
		/// <param name="transaction">Transaction to use</param>
		/// <param name="question">Question</param>
		/// <param name="reference">Reference</param>
		/// <param name="photoTan">PhotoTan object</param>
		protected void RequestSecureAnswer(BACTransaction transaction, string question, string reference, BACPhotoTan photoTan)
		{
			// Forwards a photoTAN without a chipTAN challenge string.
			RequestSecureAnswer(transaction, question, reference, photoTan, null);
		}

		/// <summary>
		/// Request a secure answer [TAN, SID, ...] or photoTan - final transaction specified
		/// </summary>
		/// <param name="transaction">Transaction to use</param>
		/// <param name="question">Question</param>
		/// <param name="reference">Reference</param>
		/// <param name="photoTan">PhotoTan object</param>
		protected void RequestSecureAnswer(BACTransaction transaction, string question, string reference, BACPhotoTan photoTan = null, string challengeHHDUC = null)
		{
			// Makes the single HITAN (TanProcess 4) answer that carries the question, the
			// reference and, if any, the challenge, and acknowledges the transaction with 3920.
			// Without a Dialog the TAN is queried and submitted right away. With a Dialog,
			// waitingForSecureAnswer is set and the caller must call FinishTwoStepTransaction
			// later.
			BACSegment hiTan = new BACSegment("HITAN", 6);
			BACSecurityFunction securityFunction = contact.GetActiveSecurityFunction();
			hiTan["TanProcess", 1] = 4;
			if (securityFunction.TanMedium != null)
			{
				// The TAN medium name is included only when the active security function has a
				// medium assigned.
				hiTan["TanMedium", 1] = securityFunction.TanMedium.TANMediumBezeichnung;
			}
			hiTan["ReferenceRequestSegmentAction", 1] = question;
			hiTan["ReferenceRequestSegmentNumber", 1] = reference;
			// Earlier responses of the transaction are discarded, so the HITAN is its only
			// response.
			transaction.ResponseSegments.Clear();
			transaction.ResponseSegments.Add(hiTan);
			transaction.Acknowledgement = Acknowledgement("RMS", "3920", "TAN required.");
			// If both a photoTAN and a chipTAN string are given, the chipTAN bytes overwrite the
			// photoTAN challenge, because they are assigned second.
			if (photoTan != null)
				hiTan["Challenge", 1] = photoTan.GetChallengeBytes();
			if (challengeHHDUC != null)
				hiTan["Challenge", 1] = Encoding.UTF8.GetBytes(challengeHHDUC);

			// non-interactive
			if (Dialog == null)
			{
				// The response data is built from the finished HITAN, so it carries the challenge
				// set above.
				BACChallengeResponseData responseData = new BACChallengeResponseData(hiTan, securityFunction);
				// Because we are in another thread, we need to use the main thread
				BACBanking.DialogDataProvider.RunInMainThread(new BACDialogDataProvider.Action(delegate
				{
					// A cancelled query throws a KeyValueException from inside the delegate.
					if (BACBanking.DialogDataProvider.QueryTAN(IntPtr.Zero, contact, responseData, securityFunction.TwoStepProcedure, transaction.OrderSegment) == BACDialogResults.Canceled)
						throw new KeyValueException(HBCI_ERROR, "User aborted.");
				}), null);
				int tan = 0;
				// The TAN must parse as an Int32, which limits it to optional sign and digits
				// within int range. "012345" passes, while "12345678901" or "12a4" are rejected.
				// The parsed number is not passed on; the original secure string is.
				if (!Int32.TryParse(contact.GetTan().GetPlainString(), out tan))
					throw new KeyValueException("Tan", "Invalid characters");
				BACSecureString userTan = contact.GetTan();
				// two further messages for this final transaction
				BACMessage message = new BACMessage();
				// The order segment carries the reference in SegAction, and the HITAN is attached
				// as its response, before the final submission.
				transaction.OrderSegment["SegAction", 1] = reference;
				message.AddTransaction(transaction.OrderSegment).ResponseSegments.Add(hiTan);
				// A failed submission throws, so the order's own error path acknowledges it.
				FinishTwoStepTransactionImpl(message, userTan);
				// Reached only when the submission returned without throwing.
				transaction.Acknowledgement = Acknowledgement("RMS", "0020", "Nachricht erhalten");
			}
			else
				waitingForSecureAnswer = true;
		}

		#endregion
		
		#region Transactions

		#region Order methods

		/// <summary>
		/// Base order hook; subclasses override the types their site supports. Execute's general
		/// catch traces the NotSupportedException and rethrows it.
		/// </summary>
		protected virtual void ExecuteHKUEB (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		#region Implementation methods
		
		/// <summary>
		/// Hook that submits the TAN for a pending two-step order and returns the resulting
		/// message.
		/// </summary>
		public virtual BACMessage FinishTwoStepTransactionImpl(BACMessage aMessage, BACSecureString sTan)
		{
			throw new NotSupportedException ();
		}
		#endregion

		/// <summary>
		/// Clears the waiting flag, then calls the implementation. On a KeyValueException the
		/// message passed in is returned with an RMG acknowledgement built from the exception's
		/// pairs; other exceptions propagate.
		/// </summary>
		public BACMessage FinishTwoStepTransaction(BACMessage aMessage, BACSecureString sTan)
		{
			try
			{
				waitingForSecureAnswer = false;

				aMessage = FinishTwoStepTransactionImpl(aMessage, sTan);
			}
			catch(KeyValueException pe)
			{
				if (Ticket != null)
					Ticket.Trace(BACMonitorTraceLevel.Error, "FinishTwoStepTransaction", pe);
				aMessage.Acknowledgement = Acknowledgement("RMG", pe.Pairs());
			}
			
			return aMessage;
		}
		
		/// <summary>
		/// &amp;&amp; binds tighter than ||, so a segment is taken when allAccounts is true, or
		/// when both the bank code and the account number match. For a single account the first
		/// match ends the loop. For example, with balances for accounts A, B and A, only the first
		/// A is returned.
		/// </summary>
		protected virtual void ExecuteHKSAL (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, bool allAccounts) 
		{
			foreach (BACSegment balanceSegment in this.balanceSegments) 
			{
				if (allAccounts || (string) balanceSegment["AccountIdentification", "BankCode"] == executingAccount.BankCode && BACAccount.AreEqualAccountNumbers ((string) balanceSegment["AccountIdentification", "AccountNumber"], executingAccount.AccountNumber)) 
				{
					transaction.ResponseSegments.Add (balanceSegment);
					if (!allAccounts)
						break;
				}
			}
		}

		#endregion

		/// <summary>
		/// Looks up the element by deAddress[0] only; further parts of the address are not used.
		/// </summary>
		private static BACSyntaxElement FindSyntaxElement (string[] deAddress, BACSyntaxSegment bpdSegment) 
		{
			return bpdSegment.SyntaxElements.FindElementByName (deAddress[0]);
		}

		/// <summary>
		/// Execute passes DateTime.MinValue for a start or end date missing from the order.
		/// </summary>
		protected virtual void ExecuteHKKAZ (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, bool fAllAccounts, DateTime startDate, DateTime endDate) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKWPD (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKTUE (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKDAB (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}
		
		protected virtual void ExecuteHKDAE (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}
		
		protected virtual void ExecuteHKDAN (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}
		
		protected virtual void ExecuteHKDAL (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}
		
		protected virtual void ExecuteHKKDM (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}
		
		protected virtual void ExecuteHKAUB (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		/// <summary>
		/// The SEPA message has already passed CreateSepaMessage's date and single-order checks.
		/// </summary>
		protected virtual void ExecuteHKCCS (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKCSE (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKKAU (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKEKA (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKQTG (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKCDB (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKCDE (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKCDN (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteHKCDL (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, BACSepaMessage sepaMessage) 
		{
			throw new NotSupportedException ();
		}

		#endregion

		#region Command segments

		/// <summary>
		/// Verifies the parameter segment itself, then applies type-specific rules. Order types
		/// without a case here pass after that verification. Violations throw KeyValueException;
		/// bool and int casts on values missing from the segments throw when unboxing null.
		/// </summary>
		internal void VerifyOrderParameters (BACSegment orderSegment, BACSegment bpdSegment) 
		{
			bpdSegment.Verify ();
			switch (orderSegment.Type)
			{
				case "HKKAZ":
				{
					// A missing end date means today. Example: a start date of tomorrow with no
					// end date is later than the end, so the "timeframe" error fires before the
					// "oldest date" check.
					DateTime endDate = (DateTime) (orderSegment["EndDate", 1] ?? DateTime.Today);
					DateTime? startDate = (DateTime?) orderSegment["StartDate", 1];
					if (startDate.HasValue && startDate.Value > endDate) 
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL timeframe.");
					if (endDate > DateTime.Today) 
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL date.");
					if (startDate.HasValue && startDate.Value > DateTime.Today) 
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL oldest date.");

					// The bank's maximum timeframe is enforced only when tracing is active and no
					// simulation runs. Example: MaxTimeframe 360 with a start 400 days back gives
					// 360/30 = 12, reported as "max. 12 months". A value of 90 or less is reported
					// in days.
					if (this.Ticket != null && this.Ticket.Simulation == null)
					{
						int? maxDays = (int?) bpdSegment["SegmentParameters", "MaxTimeframe"];
						if (maxDays.HasValue && startDate.HasValue && startDate.Value < DateTime.Today.AddDays(-maxDays.Value))
						{
							if (maxDays.Value <= 90)
								throw new KeyValueException(HBCI_ERROR, "Error 9340: Time frame based request too large, max. " + maxDays.ToString() + " days.");
							maxDays = maxDays.Value / 30;
							throw new KeyValueException(HBCI_ERROR, "Error 9340: Time frame based request too large, max. " + maxDays.ToString() + " months.");
						}
					}

					bool? maxEntriesAllowed = (bool?) bpdSegment["SegmentParameters", "MaxEntriesAllowed"];
					int? maxEntries = (int?) orderSegment["MaxEntries", 1];
					// MaxEntries is rejected only when the parameters say explicitly false; a
					// missing flag allows it.
					if (maxEntries.HasValue && maxEntriesAllowed == false)
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL.");

					bool? allAccountsAllowed = (bool?) bpdSegment["SegmentParameters", "AllAccountsAllowed"];
					bool? allAccounts = (bool?) orderSegment["AllAccounts", 1];
					// An all-accounts request is always rejected; the parameter flag only selects
					// which message is used.
					if (allAccounts == true)
					{
						if (allAccountsAllowed == false)
							throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL data.");
						throw new KeyValueException(HBCI_ERROR, "All accounts not supported.");
					}
					break;
				}

				case "HKTUE":
				{
					DateTime? executionDate = (DateTime?) orderSegment["ExecutionDate", 1];
					if (!executionDate.HasValue)
						throw new KeyValueException(HBCI_ERROR, "Execution date missing.");
					if (executionDate.Value < DateTime.Today)
						throw new KeyValueException(HBCI_ERROR, "Execution date must be present or future");
					// Both limits must be present in the parameters. Example: an advanced limit of
					// 3 and an execution date 5 days ahead gives 5 > 3 and throws.
					int backDatable = (int) bpdSegment["SegmentParameters", "BackDatableTimespanBusdays"];
					int advanced = (int) bpdSegment["SegmentParameters", "AdvancedTimespanBusdays"];
					TimeSpan timeSpan = executionDate.Value.Subtract(DateTime.Today);
					if (timeSpan.Days > advanced)
						throw new KeyValueException(HBCI_ERROR, "Execution date too far advanced, limit " + advanced.ToString() + " business days.");
					if (timeSpan.Days < backDatable)
						throw new KeyValueException(HBCI_ERROR, "Execution date too far back, limit " + backDatable.ToString() + " business days.");
					VerifyTwoStepParameters(orderSegment, bpdSegment);
					break;
				}

				// Transfers and their variants need only the two-step field checks.
				case "HKUEB":
				case "HKDAN":
					VerifyTwoStepParameters(orderSegment, bpdSegment);
					break;

				case "HKEKA":
				{
					string allowedOrderTypes = "";
					// Joins AllowedOrderType1 to AllowedOrderType8 until the first missing one.
					// The order type is then tested as a substring of the joined string. An empty
					// join, meaning no types are listed, lets any order type through.
					for (int i = 1; i < 9; i++)
					{
						string allowedOrderType = (string) bpdSegment["Parameter", "AllowedOrderType" + i];
						if (allowedOrderType == null)
						{
							break;
						}
						allowedOrderTypes += allowedOrderType;
					}
					if (allowedOrderTypes != "" && !allowedOrderTypes.Contains(System.Convert.ToString(orderSegment["OrderType", 1])))
						throw new KeyValueException(HBCI_ERROR, "Requesting IBAN not supported in HKIBN.");
					// The three flags must be present as bools. Institute name and BIC may be sent
					// only when the bank asks for them, and an IBAN is required when the bank
					// checks the IBAN/BIC combination.
					if (!(bool) bpdSegment["Parameter", "Angabe_des_Institutsnamens_faellig"] && orderSegment["InstituteName", 1] != null)
						throw new KeyValueException(HBCI_ERROR, "Invalid HKIBN.");
					if (!(bool) bpdSegment["Parameter", "Angabe_des_BIC_faellig"] && orderSegment["BIC", 1] != null)
						throw new KeyValueException(HBCI_ERROR, "Invalid HKIBN.");
					if ((bool) bpdSegment["Parameter", "Check_of_IBAN/BIC_combination_faellig"] && orderSegment["IBAN", 1] == null)
						throw new KeyValueException(HBCI_ERROR, "Invalid HKIBN.");
					break;
				}

				// Same date rules as HKKAZ, but the maximum timeframe applies regardless of ticket
				// or simulation and is always reported in days. MaxEntriesAllowed must be present
				// here.
				case "DKKKU":
				{
					DateTime endDate = (DateTime) (orderSegment["EndDate", 1] ?? DateTime.Today);
					DateTime? startDate = (DateTime?) orderSegment["StartDate", 1];
					if (startDate.HasValue && startDate.Value > endDate) 
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL timeframe.");
					if (endDate > DateTime.Today) 
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL date.");
					if (startDate.HasValue && startDate.Value > DateTime.Today) 
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL oldest date.");

					int? maxDays = (int?) bpdSegment["SegmentParameters", "MaxTimeframe"];
					if (maxDays.HasValue && startDate.HasValue && startDate.Value < DateTime.Today.AddDays(-maxDays.Value))
						throw new KeyValueException(HBCI_ERROR, "Error 9340: Time frame based request too large, max. " + maxDays.ToString() + " days.");

					bool maxEntriesAllowed = (bool) bpdSegment["SegmentParameters", "MaxEntriesAllowed"];
					int? maxEntries = (int?) orderSegment["MaxEntries", 1];
					if (maxEntries.HasValue && !maxEntriesAllowed)
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL.");
					break;
				}

				case "DKBKU":
				{
					bool? maxEntriesAllowed = (bool?) bpdSegment["SegmentParameters", "MaxEntriesAllowed"];
					int? maxEntries = (int?) orderSegment["MaxEntries", 1];
					if (maxEntries.HasValue && maxEntriesAllowed == false)
						throw new KeyValueException(HBCI_ERROR, "Invalid HKSAL.");
					break;
				}

				// A specific account may be named only when SingleAccountAllowed is true; the flag
				// must be present.
				case "HKSPA":
					if (!(bool) bpdSegment["SegmentParameters", "SingleAccountAllowed"] && (string) orderSegment["AccountIdentification", "AccountNumber"] != null)
						throw new KeyValueException(HBCI_ERROR, "Account not supported for HKSPA.");
					break;
			}
		}

		/// <summary>
		/// Account fields live in the group named by the prefix plus "0", for example
		/// "OrderingAccount0".
		/// </summary>
		private static AccountReference ReadAccountReference (BACSegment orderSegment, string prefix)
		{
			return new AccountReference ()
			{
				AccountNumber = (string) orderSegment[prefix + "0", "AccountNumber"],
				SubAccountNumber = (string) orderSegment[prefix + "0", "SubAccountNumber"],
				CountryCode = (string) orderSegment[prefix + "0", "CountryCode"],
				BankCode = (string) orderSegment[prefix + "0", "BankCode"]
			};
		}

		/// <summary>
		/// Reads the fields shared by two-step orders. Purpose lines are read from Line99 down to
		/// Line1: trailing empty lines are dropped, while empty lines between filled ones are kept.
		/// Example: Line1="a", Line2 missing, Line3="b" gives ["a", null, "b"], a count of 3. With
		/// a maximum of 2 purpose lines this throws.
		/// </summary>
		private TwoStepParameters ReadTwoStepParameters (BACSegment orderSegment, int maxPurposeLines)
		{
			TwoStepParameters parameters = new TwoStepParameters ();
			parameters.OrderingAccount = ReadAccountReference (orderSegment, "OrderingAccount");
			parameters.RecipientAccount = ReadAccountReference (orderSegment, "RecipientAccount");
			parameters.RecipientName = (string) orderSegment["RecipientName", 1];
			parameters.RecipientName2 = (string) orderSegment["RecipientName2", 1];
			// The amount must be present, because unboxing null to decimal throws.
			parameters.Amount = (decimal) orderSegment["Amount", "Value"];
			parameters.Currency = (string) orderSegment["Amount", "Currency"];
			parameters.TextKey = (string) orderSegment["TextKey", 1];
			parameters.PurposeLines = new List<string> ();
			bool skipEmpty = true;
			for (int i = 99; i >= 1; i--)
			{
				string line = (string) orderSegment["Purpose", "Line" + i.ToString ()];
				if (line != null && line.Length > 0)
					skipEmpty = false;
				if (!skipEmpty)
					parameters.PurposeLines.Insert (0, line);
			}
			if (parameters.PurposeLines.Count > maxPurposeLines)
				throw new KeyValueException (HBCI_ERROR, "Too many purpose lines, max. " + maxPurposeLines.ToString () + ".");
			return parameters;
		}

		/// <summary>
		/// The text key must equal one of AllowedTextKey1, AllowedTextKey2 and so on, checked in
		/// order. The first missing entry ends the search with an error, so parameters listing no
		/// keys reject every order. Both account country codes must equal the contact's, and the
		/// recipient needs a bank code.
		/// </summary>
		private void VerifyTwoStepParameters (BACSegment orderSegment, BACSegment bpdSegment) 
		{
			TwoStepParameters parameters = ReadTwoStepParameters (orderSegment, (int) bpdSegment["SegmentParameters", "MaxPurposeLines"]);
			for (int i = 1; i < 100; ++i) 
			{
				string allowedTextKey = (string) bpdSegment["SegmentParameters", "AllowedTextKey" + i];
				if (allowedTextKey == null)
				{
					throw new KeyValueException(HBCI_ERROR, "Unsupported HKSPA.");
				}
				if (parameters.TextKey == allowedTextKey)
				{
					break;
				}
			}

			// The country codes are parsed with int.Parse. A null or non-numeric code throws an
			// exception other than KeyValueException, which Execute traces and rethrows.
			if (int.Parse (parameters.RecipientAccount.CountryCode) != this.contact.CountryCode || int.Parse (parameters.OrderingAccount.CountryCode) != this.contact.CountryCode) 
			{
				throw new KeyValueException(HBCI_ERROR, "Invalid HKSPA.");
			}

			if (string.IsNullOrEmpty (parameters.RecipientAccount.BankCode)) 
			{
                throw new KeyValueException(HBCI_ERROR, "Home account, call bank support.");
			}
		}
		#endregion

		#region Execute Order Segments

        /// <summary>
        /// Lets the account be resolved from the contact.
        /// </summary>
        public BACMessage Execute (BACSegment aSegment) 
		{
			return Execute (aSegment, null);
		}

		/// <summary>
		/// Runs one order. It resolves the account and parameter segment, verifies the order,
		/// dispatches by segment type and acknowledges the outcome. Most KeyValueExceptions end in
		/// a transaction acknowledgement rather than an exception. A message acknowledgement
		/// derived from the evaluated status is added when none was set.
		/// </summary>
		public virtual BACMessage Execute (BACSegment segment, BACAccount executingAccount) 
		{
			BACMessage message = new BACMessage ();
			BACTransaction trans = message.AddTransaction (segment);

			// With a dialog contact, the dialog's security replaces the current one and the
			// message is signed.
			if (Dialog != null && Dialog.Contact != null) 
			{
				security = Dialog.Security;
				message.AddSignature (Dialog, Dialog.Contact, security, BACSignerRole.Issuer);
			}

            string[,] responses = { { "0010", "Auftrag angenommen" } };
            // Orders that return data (HKSAL, HKKAZ, HKWPD, HKDAB, HKCDB) switch to "executed"
            // (0020); all others keep "accepted" (0010).
            string[,] executedResponses = { { "0020", "Auftrag ausgefuehrt" } };

            try
            {
                BACSegment bpdSegmentCorresponding = null;
                // HKSPA without an account uses the bank-wide HISPAS parameters. HKTAN and HKCME
                // need neither an account nor parameters. Every other type needs an executing
                // account offering a parameter segment for its type.
                if (segment.Type == "HKSPA" && (string)segment["AccountIdentification", "AccountNumber"] == null)
                {
                    bpdSegmentCorresponding = contact.BankData.FindBest("HISPAS");
                }
                else if (segment.Type != "HKTAN" && segment.Type != "HKCME")
                {
                    if (executingAccount == null)
                        executingAccount = contact.GetExecutingAccount(segment);

                    if (executingAccount == null)
                    {
                        throw new KeyValueException("9999", "No account found or HKXYZ order.", "No account found for order segment.");
                    }

                    bpdSegmentCorresponding = executingAccount.FindOptimalBPDSegment(segment.Type);
                    if (bpdSegmentCorresponding == null)
                    {
                        throw new KeyValueException("9999", "Specified account does not supply feature HKXYZ.", "Segment: " + segment.Type + " not found in account data");
                    }
                }

				if (this.m_aTicket != null)
					this.m_aTicket.TraceMessage (message, "Sending message");
				// Verification runs only when a parameter segment was found, so HKTAN and HKCME
				// skip it.
				if (bpdSegmentCorresponding != null)
					VerifyOrderParameters (trans.OrderSegment, bpdSegmentCorresponding);
				bool fAllAccounts = false;
				switch (segment.Type) 
				{
					case "HKTAN":
						message = FinishTanOrder (message);
						break;

					case "HKSAL":
						responses = executedResponses;
						// AllAccounts must be present for HKSAL, because unboxing null to bool
						// throws.
						fAllAccounts = (bool) trans.OrderSegment["AllAccounts", 1];
						ExecuteHKSAL (bpdSegmentCorresponding, executingAccount, trans, fAllAccounts);
						break;

					case "HKKAZ":
						responses = executedResponses;
						// Missing dates become DateTime.MinValue; FillStatement treats a MinValue
						// end as open-ended.
						DateTime startDate = (DateTime) (trans.OrderSegment["StartDate", 1] ?? DateTime.MinValue);
						DateTime endDate = (DateTime) (trans.OrderSegment["EndDate", 1] ?? DateTime.MinValue);
						fAllAccounts = false;
						bool? allAccounts = (bool?) trans.OrderSegment["AllAccounts", 1];
						if (allAccounts != null && (bool) allAccounts)
							fAllAccounts = true;
						ExecuteHKKAZ (bpdSegmentCorresponding, executingAccount, trans, fAllAccounts, startDate, endDate);
						break;

					case "HKWPD":
						responses = executedResponses;
						ExecuteHKWPD (bpdSegmentCorresponding, executingAccount, trans);
						break;

					case "HKUEB":
						ExecuteHKUEB (bpdSegmentCorresponding, executingAccount, trans);
						break;

					case "HKTUE":
						ExecuteHKTUE (bpdSegmentCorresponding, executingAccount, trans);
						break;

					case "HKDAB":
						responses = executedResponses;
						ExecuteHKDAB (bpdSegmentCorresponding, executingAccount, trans);
						// Post processing
						foreach (BACSegment responseSegment in trans.ResponseSegments) 
						{
							// Response segments without an order id get one derived from their own
							// content.
							if (String.IsNullOrEmpty ((string) responseSegment["OrderId", 1]))
								responseSegment["OrderId", 1] = GenerateOrderId (responseSegment);
						}
						break;

					case "HKDAE":
						// Virtual dates are rejected. With time unit "T" the day must equal the
						// date's day of month. With "W" it must equal the DayOfWeek number, where
						// Sunday is 0 and Monday is 1, so a Monday date requires day 1.
						VirtualDate daeExecDate = VirtualDate.Parse ((string) trans.OrderSegment["Execution", "Date"]);
						int daeDay = (int) trans.OrderSegment["Execution", "Day"];
						string daeTimeUnit = (string) trans.OrderSegment["Execution", "TimeUnit"];
						if (daeExecDate.isVirtual)
							throw new KeyValueException(HBCI_ERROR, "Date should not be virtual.");
						if (daeTimeUnit == "T") 
						{
							if (daeDay != daeExecDate.Day)
								throw new KeyValueException(HBCI_ERROR, "Execution day equals not collection day.");
						}
						else if (daeTimeUnit == "W") 
						{
							if (daeDay != (int) daeExecDate.DayOfWeek)
								throw new KeyValueException(HBCI_ERROR, "Execution day equals not collection day.");
						}
						ExecuteHKDAE (bpdSegmentCorresponding, executingAccount, trans);
						break;

					case "HKDAN":
						ExecuteHKDAN (bpdSegmentCorresponding, executingAccount, trans);
						break;

					case "HKDAL":
						ExecuteHKDAL (bpdSegmentCorresponding, executingAccount, trans);
						break;

					case "HKKDM":
						ExecuteHKKDM (bpdSegmentCorresponding, executingAccount, trans);
						break;

					case "HKAUB":
						ExecuteHKAUB (bpdSegmentCorresponding, executingAccount, trans);
						break;
						
					case "HKCCS":
						ExecuteHKCCS (bpdSegmentCorresponding, executingAccount, trans, CreateSepaMessage (bpdSegmentCorresponding, trans));
						break;
						
					case "HKCSE":
						ExecuteHKCSE (bpdSegmentCorresponding, executingAccount, trans, CreateSepaMessage (bpdSegmentCorresponding, trans));
						break;
						
					case "HKKAU":
						ExecuteHKKAU (bpdSegmentCorresponding, executingAccount, trans);
						break;
						
					case "HKEKA":
						ExecuteHKEKA (bpdSegmentCorresponding, executingAccount, trans);
						break;

					case "HKQTG":
						ExecuteHKQTG (bpdSegmentCorresponding, executingAccount, trans);
						break;
						
					case "DKKKS":
						ExecuteDKKKS (bpdSegmentCorresponding, executingAccount, trans);
						break;
						
					case "DKKKU":
						DateTime kksStartDate = (DateTime) (trans.OrderSegment["StartDate", 1] ?? DateTime.MinValue);
						DateTime kksEndDate = (DateTime) (trans.OrderSegment["EndDate", 1] ?? DateTime.MinValue);
						ExecuteDKKKU (bpdSegmentCorresponding, executingAccount, trans, kksStartDate, kksEndDate);
						break;
						
					case "DKBUM":
						ExecuteDKBUM (bpdSegmentCorresponding, executingAccount, trans);
						break;
						
					case "DKBKU":
						ExecuteDKBKU (bpdSegmentCorresponding, executingAccount, trans);
						break;
						
					case "DKBKD":
						ExecuteDKBKD (bpdSegmentCorresponding, executingAccount, trans);
						break;
						
					case "HKSPA":
						ExecuteHKSPA (bpdSegmentCorresponding, trans);
						break;

					case "HKCDB":
						responses = executedResponses;
						ExecuteHKCDB (bpdSegmentCorresponding, executingAccount, trans);
						break;
						
					case "HKCDE":
						VirtualDate cdeExecDate = VirtualDate.Parse ((string) trans.OrderSegment["Execution", "Date"]);
						int cdeDay = (int) trans.OrderSegment["Execution", "Day"];
						string cdeTimeUnit = (string) trans.OrderSegment["Execution", "TimeUnit"];
						if (cdeExecDate.isVirtual)
							throw new KeyValueException(HBCI_ERROR, "Date should not be virtual.");
						if (cdeTimeUnit == "T") 
						{
							// Day 99 is also accepted when the date falls on the 31st. Example:
							// day 99 with the 31st passes, but day 99 with the 30th throws.
							if ((cdeDay != cdeExecDate.Day) && ((cdeDay != 99) || (cdeExecDate.Day != 31)))
								throw new KeyValueException(HBCI_ERROR, "Execution day equals not collection day.");
						}
						else if (cdeTimeUnit == "W") 
						{
							if (cdeDay != (int) cdeExecDate.DayOfWeek)
								throw new KeyValueException(HBCI_ERROR, "Execution day equals not collection day.");
						}
						ExecuteHKCDE (bpdSegmentCorresponding, executingAccount, trans, CreateSepaMessage (bpdSegmentCorresponding, trans));
						break;
						
					case "HKCDN":
						ExecuteHKCDN (bpdSegmentCorresponding, executingAccount, trans, CreateSepaMessage (bpdSegmentCorresponding, trans));
						break;
						
					case "HKCDL":
						ExecuteHKCDL (bpdSegmentCorresponding, executingAccount, trans, CreateSepaMessage (bpdSegmentCorresponding, trans));
						break;

					// HKCME is acknowledged without any work.
					case "HKCME":
						break;
						
					default:
                        throw new NotSupportedException();
				}

				// The sequence number advances only when the dispatch returned without throwing.
				if (Dialog != null) 
				{
					Dialog.IncreaseNextMessageSeqNo ();
					Dialog.SetMessageBeenSent (true);
				}

				if (trans.Acknowledgement == null)
					trans.Acknowledgement = Acknowledgement ("RMS", responses);
			} catch (KeyValueException pe) {
				if (Ticket != null)
					Ticket.Trace(BACMonitorTraceLevel.Error, "Execute", pe);
				// A key starting with '3' marks a warning. If any pair already carries a code
				// starting with '0', the pairs are used as they are. Otherwise the default success
				// row is put in front, so the order still reads as accepted.
				if (pe.CurrentKey () [0] == '3') 
				{
					bool hasSuccessCode = false;
					for (int i = 0; i < pe.Pairs ().GetLength (0); i++) 
					{
						if (pe.Pairs () [i, 0] [0] == '0') 
						{
							hasSuccessCode = true;
							break;
						}
					}
					if (hasSuccessCode) 
					{
						trans.Acknowledgement = Acknowledgement ("RMS", pe.Pairs ());
					} 
					else 
					{
						// Example: pairs {{"3xxx","text"}} with the default responses give
						// {{"0010","Auftrag angenommen"},{"3xxx","text"}}. The width is at least
						// two columns.
						string[,] pairs = new string[pe.Pairs ().GetLength (0) + 1, System.Math.Max (2, pe.Pairs ().GetLength (1))];
						pairs[0, 0] = responses[0, 0];
						pairs[0, 1] = responses[0, 1];
						for (int row = 0; row < pe.Pairs ().GetLength (0); row++) 
						{
							for (int column = 0; column < pe.Pairs ().GetLength (1); column++) 
							{
								pairs[row + 1, column] = pe.Pairs ()[row, column];
							}
						}
						trans.Acknowledgement = Acknowledgement ("RMS", pairs);
					}
                }
                else
                {
                    // Other keys become the transaction's acknowledgement, and the message is
                    // returned instead of thrown.
                    trans.Acknowledgement = Acknowledgement("RMS", pe.Pairs());
				}
			} catch (ReportingException ex) {
				string errMsg = string.Format("Processing problem:" + System.Environment.NewLine + 
					"{0}" + System.Environment.NewLine, 
					ex.Message);
				throw new BACException(this.Ticket, errMsg, ex)
				{
					Order = message, 
					ErrorCustomerText = "Ein Verarbeitungsfehler ist aufgetreten"
				};
			} catch (Exception ex) {
				if (Ticket != null)
					Ticket.Trace(BACMonitorTraceLevel.Error, String.Format("Exception {0} during extraction: {1}", ex.GetType().Name, ex.Message), ex);
				throw;
			}
			
			if (message.Acknowledgement == null) 
			{
				// Status below 3000 is reported as accepted, 3000 to 8999 as warnings, and 9000 or
				// more as failed. For example, a status of 3920 gives RMG 3040.
				BACEvaluateResult evaluateResult = message.Evaluate (this.contact, BACResultState.W2Checks);
				if (evaluateResult.GetStatusCode () < 3000) 
				{
					message.Acknowledgement = Acknowledgement ("RMG", "0010", "Auftrag entgegengenommen");
                }
                else
                {
                    if (evaluateResult.GetStatusCode() < 9000)
                    {
                        message.Acknowledgement = Acknowledgement("RMG", "3040", "Warnung(en) prüfen");
                    }
                    else
                    {
                        message.Acknowledgement = Acknowledgement("RMG", "9999", " fehlgeschlagen");
                    }
				}
			}
			
			message.RenumberSegments ();

			if (this.m_aTicket != null)
				this.m_aTicket.TraceMessage (message, "Received message");
			return message;
		}

		/// <summary>
		/// Adds one HISPA group per SEPA-capable account of the contact, numbered
		/// AllowedIdentifier_SEPA1, 2 and so on without gaps. The IBAN is generated from the bank
		/// code and account number, and the BIC is looked up from that IBAN.
		/// </summary>
		protected virtual void ExecuteHKSPA (BACSegment bpdSegment, BACTransaction transaction) 
		{
			BlzInfo blzInfoFile = new BlzInfo ();
			BACSegment segAnswer = new BACSegment ("HISPA", 1);
			int i = 1;
			foreach (BACAccount account in contact.Accounts) 
			{
				if (account.IsSepaSupported ()) 
				{
					segAnswer["AllowedIdentifier_SEPA" + i, "AccountIdentifierType"] = "IBAN";
					string iban = blzInfoFile.GenerateIBAN ("280", account.BankCode, account.AccountNumber, null, null);
					bool countryFound = false;
					string bic = blzInfoFile.FindBIC (iban, ref countryFound);
					segAnswer["AllowedIdentifier_SEPA" + i, "AccountIdentifierBIC"] = bic;
					segAnswer["AllowedIdentifier_SEPA" + i, "AccountIdentifierIBAN"] = iban;
					segAnswer["AllowedIdentifier_SEPA" + i, "AccountNumber"] = account.AccountNumber;
					segAnswer["AllowedIdentifier_SEPA" + i, "SubAccountNumber"] = account.SubAccountNumber;
					segAnswer["AllowedIdentifier_SEPA" + i, "CountryCode"] = account.CountryCode;
					segAnswer["AllowedIdentifier_SEPA" + i, "BankCode"] = account.BankCode;
					++i;
				}
			}
			transaction.ResponseSegments.Add (segAnswer);
		}

		/// <summary>
		/// Receives DateTime.MinValue for dates missing from the order.
		/// </summary>
		protected virtual void ExecuteDKKKU (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction, DateTime startDate, DateTime endDate) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteDKKKS (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteDKBUM (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteDKBKU (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		protected virtual void ExecuteDKBKD (BACSegment bpdSegment, BACAccount executingAccount, BACTransaction transaction) 
		{
			throw new NotSupportedException ();
		}

		/// <summary>
		/// Hook for the web logout; called by Disconnect only when security is set.
		/// </summary>
		protected virtual void Logout (object scraper) { }
		#endregion

		#region Disconnect

		/// <summary>
		/// Ends the session. When tracing is active, it builds an HKEND message and sets the dialog
		/// to NotConnected, purely so the trace shows a request and an answer. That also means the
		/// dialog state changes only in that case. Logout runs only with security, and Reset runs
		/// in every case, including after an exception.
		/// </summary>
		public virtual void Disconnect() 
		{
			try 
			{
				BACMessage message = null;
				if (this.m_aTicket != null) 
				{
					message = new BACMessage ("0", 9999, contact.HBCIVersion);
					BACSegment seg = new BACSegment ("HKEND", 1);
					seg.SetDEString ("DialogId", 1, "0");
					message.AddTransaction (seg);

                    if (Dialog != null) 
					{
						Dialog.SetState (BACDialogStates.NotConnected);
						
						if (!HasNoSecurity () && Dialog.Contact != null) 
						{
							security = Dialog.Security;
							message.AddSignature (Dialog, Dialog.Contact, security, BACSignerRole.Issuer);
						}
					}

					this.m_aTicket.TraceMessage (message, "Sending message");
				}

				if (!HasNoSecurity ()) 
				{
					// The scraper itself is passed as the logout argument.
					Logout (this);
				}

				if (this.m_aTicket != null) 
				{
					// The fake HIRMG with code 0100 is attached only when the traced message
					// exists.
					BACSegment hirmg = new BACSegment ("HIRMG", 2);
					hirmg["Response1", "Code"] = "0100";
					hirmg["Response1", "Text"] = "Message received";
					message.Acknowledgement = hirmg;
					this.m_aTicket.TraceMessage (message, "Received message");
				}
			} catch (KeyValueException pe) {
				if (Ticket != null)
					Ticket.Trace(BACMonitorTraceLevel.Error, "Disconnect", pe);
				throw;
			} finally {
				Reset ();
			}
		}
		#endregion

		#region Utilities

		/// <summary>
		/// Builds an "HI"+type segment whose groups share the code. "&lt;br&gt;" and "&lt;/a&gt;"
		/// become line breaks, the text is wrapped at 80 characters, and each line becomes one
		/// group, Response1 up to Response99. Example: a 170-character text without breaks gives
		/// three groups.
		/// </summary>
		protected static BACSegment Acknowledgement (string type, string code, string text) 
		{
			BACSegment segment = new BACSegment ("HI" + type, 0);
			text = Regex.Replace (text, "<br>", "\r\n");
			text = Regex.Replace (text, "</a>", "\r\n");
			string[] array = Utilities.WrapText (text, 80);
			for (int i = 0; i < array.Length && i < 99; i++) 
			{
				string group = "Response" + Convert.ToString (i + 1);
				segment [group, "Code"] = code;
				segment [group, "Text"] = array[i];
			}
			return segment;
		}

		/// <summary>
		/// Each row is {code, text, parameters...}. Rows with a null code are skipped, and column 1
		/// must hold text. Groups are numbered across all rows and capped at Response98. Columns 2
		/// to 11 become Parameter1 to Parameter10, cut to 35 characters and repeated on every
		/// wrapped group of their row.
		/// </summary>
		protected static BACSegment Acknowledgement (string type, string[,] response) {
			BACSegment segment = new BACSegment ("HI" + type, 0);
			int i = 0;
			int num = 1;
			while (i < response.GetLength(0)) 
			{
				if (response [i, 0] != null) {
					string code = response [i, 0];
					string[] array = Utilities.WrapText (Regex.Replace (Regex.Replace (response [i, 1], "<br>", "\r\n"), "</a>", "\r\n"), 80);
					for (int j = 0; j < array.Length && num < 99; j++, num++) 
					{
						string group = "Response" + Convert.ToString (num);
						segment[group, "Code"] = code;
						segment[group, "Text"] = array[j];
						for (int k = 2; k < response.GetLength (1); k++) 
						{
							if (response [i, k] != null && k < 12) {
								string value = response [i, k];
								value = Regex.Replace (value, "<br>", "\r\n");
								value = Regex.Replace (value, "</a>", "\r\n");
								segment [group, "Parameter" + Convert.ToString(k - 1)] = ((value.Length > 35) ? value.Substring (0, 35) : value);
							}
						}
					}
				}
				i++;
			}
			return segment;
		}

		/// <summary>
		/// Loads the bank parameters for the given type once per collection. The lock is on the
		/// collection itself, and nothing is loaded when it already holds segments. The resource
		/// name is the type's full name plus ".BPD.txt", for example
		/// "DDBAC.Web.Scraper.Foo.BPD.txt". It is read from the assembly that contains this class,
		/// and every loaded segment is verified.
		/// </summary>
		public static void RetrieveBPDs (Type scraperType, ref BACSegments bpdSegments) 
		{
			lock (bpdSegments) 
			{
				if (bpdSegments.Count == 0) 
				{
					// retrieve from embedded resource.
					using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(scraperType.FullName + ".BPD.txt");
					if (stream == null)
						throw new IOException ("Unable to load resource.");
					
					bpdSegments.Load(stream);
					
					foreach (BACSegment segment in bpdSegments) 
					{
						segment.Verify ();
					}
				}
			}
		}

		/// <summary>
		/// Uses the runtime type, so each subclass reads its own embedded parameter file.
		/// </summary>
		public virtual void RetrieveBPDs (ref BACSegments bpdSegments) 
		{
			RetrieveBPDs (GetType (), ref bpdSegments);
		}

		protected static BACSegment AssembleHIUPA (BACContact contact) 
		{
			return new BACSegment ("HIUPA", 3)
			{
				["UserId", 1] = contact.UserID,
				["UPDVersion", 1] = " ",
				["SpareByte1", 1] = " "
			};
		}

		/// <summary>
		/// The customer system id is always "0".
		/// </summary>
		protected static BACSegment AssembleHKIDN (BACContact contact) 
		{
			return new BACSegment ("HKIDN", 2)
			{
				["BankIdentification", "CountryCode"] = contact.CountryCode,
				["BankIdentification", "BankCode"] = contact.BankCode,
				["RecipientOfCustomerId", 1] = " ",
				["SenderOfCustomerId", 1] = " ",
				["CustomerSystemId", 1] = "0"
			};
		}
        
		protected static BACSegment AssembleHKVVB (BACContact contact) 
		{
			BACSegment segment = new BACSegment ("HKVVB", 3);
			segment["BPDVersion", 1] = (contact.BankData == null) ? 0 : contact.BankData.Version;
			segment["UPDVersion", 1] = (contact.AccountData.UserData == null) ? 0 : contact.AccountData.UserData.Version;
			segment["LanguageCode", 1] = 0;
			AssemblyName name = Assembly.GetExecutingAssembly ().GetName ();
			segment["ProductName", 1] = name.Name;
			string productVersion = name.Version.ToString ();
			if (productVersion.Length > 5) 
			{
				productVersion = productVersion.Replace (".", "");
				if (productVersion.Length > 5) {
					productVersion = productVersion.Substring (0, 5);
				}
				segment["ProductVersion", 1] = productVersion;
			}
			else 
			{
				segment["ProductVersion", 1] = productVersion;
			}
			return segment;
		}

		/// <summary>
		/// The id is the 8-digit hexadecimal string hash of the serialised segment. Where string
		/// hashing is randomised per process, as on .NET Core, the same segment can get a different
		/// id in another process.
		/// </summary>
		protected static string GenerateOrderId(BACSegment segment)
		{
			BACDataObject obj = new BACDataObject();
			obj.ReadFromObject(segment);
			return (obj.GetString().GetHashCode()).ToString("X8");
		}

		/// <summary>
		/// comparisonList rows are {group, element}, and the runtime type of the first segment's
		/// value picks the comparison. If both values are null, the element must exist, otherwise
		/// ArgumentException; if only one is null, the segments differ. Types other than string,
		/// decimal, DateTime, bool and int also throw.
		/// </summary>
		protected bool EqualsSegment(BACSegment segment1, BACSegment segment2, object[,] comparisonList) 
		{
			for (int i = 0; i < comparisonList.GetLength (0); i++) 
			{
				object data1 = segment1[comparisonList[i, 0], comparisonList[i, 1]];
				object data2 = segment2[comparisonList[i, 0], comparisonList[i, 1]];

				if (data1 == null && data2 == null) 
				{
					if (!segment1.Exists (comparisonList[i, 0].ToString (), comparisonList[i, 1].ToString ())) 
					{
						throw new ArgumentException ();
					}
				} 
				else if (data1 == null || data2 == null) 
				{
					return false;
				}
				else if (data1 is string) 
				{
					// Each cast assumes the second value has the same type as the first. For
					// example, a decimal in segment1 and an int in segment2 throw
					// InvalidCastException instead of comparing as unequal.
					if ((string) data1 != (string) data2) 
					{
						return false;
					}
				}
				else if (data1 is decimal) 
				{
					if ((decimal) data1 != (decimal) data2) 
					{
						return false;
					}
				}
				else if (data1 is DateTime) 
				{
					if ((DateTime) data1 != (DateTime) data2) 
					{
						return false;
					}
				}
				else if (data1 is bool) 
				{
					if ((bool) data1 != (bool) data2) 
					{
						return false;
					}
				}
				else if (data1 is int) 
				{
					if ((int) data1 != (int) data2) 
					{
						return false;
					}
				}
				else 
				{
                    if (Ticket != null)
                        Ticket.Trace(BACMonitorTraceLevel.Error, "BACScraper: EqualsSegment called with illegal comparison type");
					throw new ArgumentException ();
				}
			}
			return true;
		}

		/// <summary>
		/// Inserts before the first line with a later entry date. Lines with an equal date go after
		/// those already present, so their arrival order is kept. Example: dates [1, 3, 3, 5] and a
		/// new 3 give [1, 3, 3, 3(new), 5].
		/// </summary>
		internal static void InsertStatementLineSorted (List<BACSwiftStatementLine> statementLines, BACSwiftStatementLine newLine) 
		{
			bool inserted = false;
			int pos = 0;
			foreach (BACSwiftStatementLine statementLine in statementLines) 
			{
				if (statementLine.EntryDate > newLine.EntryDate) 
				{
					inserted = true;
					statementLines.Insert (pos, newLine);
					break;
				}
				++pos;
			}
			if (!inserted) 
			{
				statementLines.Add (newLine);
			}
		}

		/// <summary>
		/// Fills the statement from the lines between startDate and endDate. The balances are
		/// worked backwards from the statement's current closing balance, so that balance must
		/// describe the state after the newest booking.
		/// </summary>
		protected static void FillStatement(IEnumerable<BACSwiftStatementLine> statementLines, BACSwiftStatement statement, DateTime startDate, DateTime endDate) 
		{
			List<BACSwiftStatementLine> list = new List<BACSwiftStatementLine> ();
			BACSwiftStatementLines statementLinesInRange;

			// foreach of all bookings, sorted by date
			foreach (BACSwiftStatementLine statementLine in statementLines) 
			{
				InsertStatementLineSorted (list, statementLine);
			}

			// A MinValue end date means no upper limit.
			if (endDate == DateTime.MinValue)
				endDate = DateTime.MaxValue;

			// init & fill
			statement.OpeningBalanceAmount = statement.ClosingBalanceAmount;
			statement.OpeningBalanceCurrencyCode = statement.ClosingBalanceCurrencyCode;

            // Example: closing 100, bookings +10 on day 1, +20 on day 5 and +30 on day 9, range
            // day 3 to day 6. The result is opening 50 with date day 1, the +20 line, and closing
            // 70 with date day 5. Every line on or after the start reduces the opening balance,
            // and lines after the end also reduce the closing balance.
            foreach (BACSwiftStatementLine statementLine in list)
            {
                if (statementLine.EntryDate >= startDate)
                {
                    statement.OpeningBalanceAmount -= statementLine.Amount;
                    if (statementLine.EntryDate <= endDate)
                    {
                        statement.Add(statementLine);
                        statement.ClosingBalanceDate = statementLine.EntryDate;
                    }
                    else
                    {
                        statement.ClosingBalanceAmount -= statementLine.Amount;
                    }
                }
                else
                {
                    statement.OpeningBalanceDate = statementLine.EntryDate;
                }
            }

			statementLinesInRange = statement.StatementLines;

			// opening balance date [MinValue, specific day, day before first booking]
			if (statement.OpeningBalanceDate == DateTime.MinValue)
			{
				// Applies only when no booking lies before the start. An open start gives the day
				// before the first booking in range, for example day 9 when the first booking is
				// on day 10, or today when there are none.
				if (startDate == DateTime.MinValue)
				{
					if (statementLinesInRange.Count == 0)
					{
						statement.OpeningBalanceDate = System.DateTime.Today;
					}
					else
					{
						statement.OpeningBalanceDate = statementLinesInRange[0].EntryDate.AddDays(-1);
					}
				}
				else
				{
					statement.OpeningBalanceDate = startDate;
				}
			}

            // closing balance date [MinValue, specific day, Maxvalue=today]
            if (statement.ClosingBalanceDate == DateTime.MinValue) 
            {
				// Applies only when no booking fell into the range. An open end gives the last
				// booking's date, or today when the range is empty, and the method returns early
				// in that case.
				if (endDate == DateTime.MaxValue)
				{
					if (statementLinesInRange.Count == 0)
					{
						statement.ClosingBalanceDate = System.DateTime.Today;
						return;
					}
					statement.ClosingBalanceDate = statementLinesInRange[statementLinesInRange.Count - 1].EntryDate;
				}
				else
				{
					statement.ClosingBalanceDate = endDate;
				}
			}
		}

		/// <summary>
		/// Creates an empty MT940-style statement with zero balances dated now. The account id is
		/// "&lt;bank code&gt;:&lt;account&gt;", or "KtoNr:&lt;account&gt;" when the bank code is
		/// empty.
		/// </summary>
		internal static BACSwiftStatement CreateSwiftStatement (BACAccount baseStoredAccount) 
		{
			BACSwiftStatement statement = new BACSwiftStatement ();
			statement.TransactionReferenceNumber = "MT940";
			statement.AccountIdentificationCode = string.IsNullOrEmpty (baseStoredAccount.BankCode) ? "KtoNr:" + baseStoredAccount.AccountNumber : baseStoredAccount.BankCode + ":" + baseStoredAccount.AccountNumber;
			statement.StatementNumber = " ";
			statement.OpeningBalanceAmount = 0;
			statement.OpeningBalanceCurrencyCode = baseStoredAccount.Currency;
			statement.OpeningBalanceDate = DateTime.Now;
			statement.ClosingBalanceAmount = statement.OpeningBalanceAmount;
			statement.ClosingBalanceCurrencyCode = baseStoredAccount.Currency;
			statement.ClosingBalanceDate = statement.OpeningBalanceDate;
			return statement;
		}

		#endregion

		/// <summary>
		/// Exposes the m_aTransport field that this class reads and writes but does not declare.
		/// </summary>
		public BACTransportItem TransportItem 
		{
			get 
			{
				return m_aTransport;
			}
			set 
			{
				m_aTransport = value;
			}
		}

		/// <summary>
		/// Always throws, with the details as the exception's third argument.
		/// </summary>
		public static void ThrowScraperException(string traceDetails)
		{
			throw new KeyValueException(HBCI_ERROR, "Scraping error", traceDetails);
		}

		/// <summary>
		/// An empty owner is replaced by a placeholder text. The text is converted with
		/// Tools.ConvertStringToHBCI, passed through WrapTextBlock with the arguments 2 and 27, and
		/// spread over the AccountOwner and AccountOwnerSpareByte elements.
		/// </summary>
		public static void SetAccountOwner(BACSegment segHIUPD, string accountOwner)
		{
			if (string.IsNullOrEmpty(accountOwner))
				accountOwner = "Account Owner not retrieved.";

			Utilities.SetTextInDEs (segHIUPD, Utilities.WrapTextBlock (Tools.ConvertStringToHBCI (accountOwner, true), 2, 27), new string[] { "AccountOwner", "AccountOwnerSpareByte" });
		}

		protected BACSepaMessage CreateSepaMessage(BACSegment bpdSegment, BACTransaction transaction)
		{
			return CreateSepaMessage (bpdSegment, transaction.OrderSegment);
		}

		/// <summary>
		/// Validates the execution date by order type. HKCCS and HKCDE must not set one. Other
		/// types need a date unless the parameters are HCCSES with ExecutionDateMustBeSet false or
		/// are HCCDMS. The same exceptions apply to past dates, and the date must fall inside the
		/// bank's window. Example: an advanced limit of 10 and a date 12 days ahead throw, showing
		/// today plus 10 days. Every type must hold exactly one order.
		/// </summary>
		protected BACSepaMessage CreateSepaMessage(BACSegment bpdSegment, BACSegment segment)
		{
			BACSepaMessage sepaMessage = new BACSepaMessage () { Segment = segment };
			DateTime executionDate = sepaMessage.ExecutionDate;
			if ("HKCCS" == segment.Type || "HKCDE" == segment.Type) 
			{
				if (executionDate.Date != BACSepaMessage.EMPTY_SEPA_DATE)
				{
					throw new KeyValueException(HBCI_ERROR, "Execution date must not set for single money transfer"); 
				}
			} 
			else 
			{
				if (executionDate.Date == BACSepaMessage.EMPTY_SEPA_DATE) 
				{
					if (bpdSegment != null && bpdSegment.Type == "HCCSES") 
					{
						if ((bool) bpdSegment["SegmentParameters", "ExecutionDateMustBeSet"]) 
						{
							throw new KeyValueException(HBCI_ERROR, "Execution date needs to be set"); 
						}
					} 
					else if (bpdSegment == null || bpdSegment.Type != "HCCDMS") 
					{
						throw new KeyValueException(HBCI_ERROR, "Execution date needs to be set"); 
					}
				}
				if (executionDate < DateTime.Today) 
				{
					if (bpdSegment != null && bpdSegment.Type == "HCCSES") 
					{
						if ((bool) bpdSegment["SegmentParameters", "ExecutionDateMustBeSet"]) 
						{
							throw new KeyValueException(HBCI_ERROR, "Execution date must be present or future"); 
						}
					} 
					else if (bpdSegment == null || bpdSegment.Type != "HCCDMS") 
					{
						throw new KeyValueException(HBCI_ERROR, "Execution date must be present or future"); 
					}
				}
				if (bpdSegment != null) 
				{
					int backDatable = (int) bpdSegment ["SegmentParameters", "BackDatableTimespanBusdays"];
					int advanced = (int) bpdSegment ["SegmentParameters", "AdvancedTimespanBusdays"];
					DateTime day = DateTime.Today;
					DateTime advancedTimeLimit = day.Add (new TimeSpan (advanced, 0, 0, 0));
					DateTime backDatableTimeLimit = day.Add (new TimeSpan (backDatable, 0, 0, 0));
					TimeSpan timeSpan = executionDate.Subtract (day);
					if (timeSpan.Days > advanced) 
					{
						throw new KeyValueException(HBCI_ERROR, "Execution date too far advanced, limit " + advancedTimeLimit.ToString ("dd.MM.yyyy") + "."); 
					}
					// The empty SEPA date is exempt from the back-dating limit.
					if (timeSpan.Days < backDatable && executionDate.Date != BACSepaMessage.EMPTY_SEPA_DATE) 
					{
						throw new KeyValueException(HBCI_ERROR, "Execution date too far back, limit " + backDatableTimeLimit.ToString ("dd.MM.yyyy") + "."); 
					}
				}
			}
			if (sepaMessage.Orders.Count != 1)
			{
				throw new KeyValueException("9999", "Expect just one order for this method");
			}
			return sepaMessage;
		}
		#region IDialog Members

		public virtual BACMessage LockContact()
		{
			throw new NotSupportedException ();
		}

		/// <summary>
		/// Accepts exactly one transaction. It runs Execute on its order segment, letting Execute
		/// resolve the account, then copies the acknowledgement, status segment and response
		/// segments into the caller's message.
		/// </summary>
		public virtual void ExecuteMessage(BACMessage aMessage) 
		{
			if (aMessage.Transactions.Count != 1) 
			{
				throw new Exception("Just one transactions is expected for this method");
			}
			BACMessage res = Execute (aMessage.Transactions[0].OrderSegment);
			aMessage.Acknowledgement = res.Acknowledgement;
			aMessage.Transactions[0].StatusSegment = res.Transactions[0].StatusSegment;
			foreach (BACSegment seg in res.Transactions [0].ResponseSegments) 
			{
				aMessage.Transactions[0].ResponseSegments.Add (seg);
			}
		}
		
		public virtual BACMessage ChangePin(BACSecureString aNewPin)
		{
			throw new NotSupportedException ();
		}
		
		public virtual BACMessage ChangeKeys()
		{
			throw new NotSupportedException ();
		}

		public virtual string SuspendDialog()
		{
			throw new NotSupportedException ();
		}

		public virtual void ResumeDialog(string sSuspendData, BACContact aContact, IBACSecurity aSecurity, IBACTransport aTransport, BACTicket aTicket)
		{
			throw new NotSupportedException ();
		}
		
		/// <summary>
		/// Orders are always treated as completed synchronously.
		/// </summary>
		public virtual bool WasLastTransactionAsynchron 
		{
			get 
			{ 
				return false; 
			}
		}

		/// <summary>
		/// Reads the option "&lt;ClassName&gt;.Timeout", for example "Foo.Timeout", once and caches
		/// it. A missing or empty value gives 0. A non-numeric value throws FormatException before
		/// anything is cached, so the next call tries again.
		/// </summary>
		public virtual int SessionTimeout 
		{
			get 
			{
				if (!sessionTimeout.HasValue)
				{
					string timeoutString = BACConfig.GetOption(GetType().Name + ".Timeout");
					if (!String.IsNullOrEmpty(timeoutString))
						sessionTimeout = Convert.ToInt32(timeoutString); 
					else
						sessionTimeout = 0;
				}
				return sessionTimeout.Value; 
			}
		}

		#endregion

		/// <summary>
		/// Attaches a HITAN (TanProcess 4) with the active security function id and the challenge
		/// to the first HKTAN or HKIDN transaction, acknowledged with 3920. If the message holds
		/// neither, nothing is added.
		/// </summary>
		internal void AddChallengeResponse(BACMessage message, BACChallengeResponseData responseData)
		{
			BACSegment segment = new BACSegment("HITAN", 6);
			segment["TanProcess", 1] = 4;
			segment["SecurityFunctionSegmentAction", 1] = contact.GetActiveSecurityFunction().Id;
			segment["ReferenceRequestSegmentAction", 1] = responseData.Challenge;
			foreach (BACTransaction transaction in message.Transactions)
			{
				if (transaction.OrderSegment.Type == "HKTAN" || transaction.OrderSegment.Type == "HKIDN")
				{
					transaction.ResponseSegments.Add(segment);
					transaction.Acknowledgement = Acknowledgement("RMS", "3920", responseData.Challenge);
					return;
				}
			}
		}

		/// <summary>
		/// One account read from a "&lt;prefix&gt;0" group of an order segment; any field may be
		/// null.
		/// </summary>
		internal struct AccountReference
		{
			public string AccountNumber;
			public string SubAccountNumber;
			public string CountryCode;
			public string BankCode;
		}

		/// <summary>
		/// Fields read by ReadTwoStepParameters. PurposeLines may contain nulls or empty strings
		/// for gaps between filled lines.
		/// </summary>
		internal struct TwoStepParameters
		{
			public AccountReference OrderingAccount;
			public AccountReference RecipientAccount;
			public string RecipientName;
			public string RecipientName2;
			public decimal Amount;
			public string Currency;
			public string TextKey;
			public List<string> PurposeLines;
		}
	}
}
