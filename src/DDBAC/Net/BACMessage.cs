using System.Collections.Generic;
using System.Text;

namespace DDBAC.Net
{
	/// <summary>
	/// An HBCI message: its orders as transactions (each with its answer), the message
	/// acknowledgement (HIRMG) and the signatures.
	/// </summary>
	public class BACMessage
	{
		private string mDialogId;
		private int mMessageNumber;
		private int mHBCIVersion;
		private List<BACTransaction> mTransactions = new List<BACTransaction>();
		private List<BACSignature> mSignatures = new List<BACSignature>();
		private BACSegment mAcknowledgement;

		public BACMessage() : this("0", 1, 300)
		{
		}

		public BACMessage(string dialogId, int messageNumber, int hbciVersion)
		{
			mDialogId = dialogId;
			mMessageNumber = messageNumber;
			mHBCIVersion = hbciVersion;
		}

		public List<BACTransaction> Transactions
		{
			get
			{
				return mTransactions;
			}
		}

		public BACSegment Acknowledgement
		{
			get
			{
				return mAcknowledgement;
			}
			set
			{
				mAcknowledgement = value;
			}
		}

		public List<BACSignature> Signatures
		{
			get
			{
				return mSignatures;
			}
		}

		public BACTransaction AddTransaction(BACSegment order)
		{
			BACTransaction transaction = new BACTransaction(order);
			mTransactions.Add(transaction);
			return transaction;
		}

		/// <summary>
		/// Adds a signature whose HNSHA holds the TAN the contact was last given.
		/// </summary>
		public void AddSignature(BACDialog dialog, BACContact contact, IBACSecurity security, BACSignerRole role)
		{
			BACSegment hnsha = new BACSegment("HNSHA", 2);
			BACSecureString tan = contact.GetTan();
			hnsha["SecureTAN", "PlainTan"] = tan == null ? null : tan.GetPlainString();
			mSignatures.Add(new BACSignature(hnsha));
		}

		/// <summary>
		/// Adds an HKTAN (process 4) that authorizes the named segment type.
		/// </summary>
		public void SupplyAuthenticationHKTAN(string segmentType, string reference, BACContact contact)
		{
			BACSegment hktan = new BACSegment("HKTAN", 6);
			hktan["TanProcess", 1] = 4;
			hktan["SegmentIdentification", 1] = segmentType;
			hktan["Auftragsreferenz", 1] = reference;
			AddTransaction(hktan);
		}

		public BACEvaluateResult Evaluate()
		{
			return new BACEvaluateResult(this);
		}

		public BACEvaluateResult Evaluate(BACContact contact, BACResultState state)
		{
			return new BACEvaluateResult(this);
		}

		/// <summary>
		/// Numbers the orders and signatures as the request (after its header, number 1) and the
		/// acknowledgements and response segments as the answer (after its header).
		/// </summary>
		public void RenumberSegments()
		{
			int request = 1;
			int answer = 1;
			if (mAcknowledgement != null)
				mAcknowledgement.Number = ++answer;
			foreach (BACTransaction transaction in mTransactions)
			{
				transaction.OrderSegment.Number = ++request;
				if (transaction.Acknowledgement != null)
					transaction.Acknowledgement.Number = ++answer;
				foreach (BACSegment segment in transaction.ResponseSegments)
				{
					segment.Number = ++answer;
				}
			}
			foreach (BACSignature signature in mSignatures)
			{
				signature.SignatureValueSegment.Number = ++request;
			}
		}

		/// <summary>
		/// The header, then the acknowledgement and each order with its answer, one segment a
		/// line. Signatures are left out, as they hold the TAN.
		/// </summary>
		public override string ToString()
		{
			StringBuilder text = new StringBuilder("HNHBK:1:3+" + mHBCIVersion + "+" + mDialogId + "+" + mMessageNumber + "'");
			if (mAcknowledgement != null)
				text.AppendLine().Append(mAcknowledgement);
			foreach (BACTransaction transaction in mTransactions)
			{
				text.AppendLine().Append(transaction.OrderSegment);
				if (transaction.Acknowledgement != null)
					text.AppendLine().Append(transaction.Acknowledgement);
				foreach (BACSegment segment in transaction.ResponseSegments)
				{
					text.AppendLine().Append(segment);
				}
			}
			return text.ToString();
		}
	}
}
