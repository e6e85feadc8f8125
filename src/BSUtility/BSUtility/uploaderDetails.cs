namespace BSUtility
{
    /// <summary>
    /// Holds two identifier strings and an AmazonUploader, with no logic.
    /// </summary>
    public class uploaderDetails
    {
        public string identityID;
        public string bucketID;
        public AmazonUploader AUL;
    }
}
