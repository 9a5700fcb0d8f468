namespace Infrastructure.Models
{
    /// <summary>
    /// The saved on/off choice, written as {"Enabled":true}.
    /// </summary>
    public class AlexaSettings
    {
        public bool Enabled { get; set; }
    }
}
