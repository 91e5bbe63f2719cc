namespace JalmeRix.Model
{
	/// <summary>
	/// Group model.
	/// </summary>
    public class GroupModel
    {
		/// <summary>
		/// Gets or sets the title.
		/// </summary>
		/// <value>The title.</value>
		public string Title { get; set; }
		/// <summary>
		/// Gets or sets the subtitle.
		/// </summary>
		/// <value>The subtitle.</value>
		public string Subtitle { get; set; }
    }
}
