using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Ixtelin.GameManagerServiceLib
{
	/// <summary>
	///   <para>Data contract class containing the details of the response of adding a new game.</para>
	/// </summary>
	[DataContract]
	public class AddGameResponseData
	{
		/// <summary>
		///   <para>Unique generated id of the new game added</para>
		/// </summary>
		[JsonProperty(PropertyName = "entry_guid")]
		[DataMember(Name = "entry_guid")]
		public Guid EntryGuid { get; set; }

		/// <summary>
		///   <para>Unique generated id of the new game added (legacy)</para>
		/// </summary>
		[JsonProperty(PropertyName = "id")]
		[DataMember(Name = "id")]
		public int Id { get; set; }
	}
}
