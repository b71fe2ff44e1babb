namespace Zensaro.CytoIVD.ResultsFile
{
    public partial class ResultsFileProcessor
    {
        /// <summary>
        /// Sets _gender from the file's sex call: 0 for male, 1 for female, 255 for any other value.
        /// </summary>
        private void GetGender()
        {
            switch (FindParameterFromCychp("zensaro-chipsummary-Y-gender-call").ToLower())
            {
                case "male":
                    _gender = 0;
                    break;
                case "female":
                    _gender = 1;
                    break;
                default:
                    _gender = 255;
                    break;
            }
        }
    }
}
