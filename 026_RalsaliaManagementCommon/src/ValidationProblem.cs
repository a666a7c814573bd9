/*
 * Represents one validation problem whose title and error text come either from stored strings or
 * from English resources looked up by key and filled with arguments. A set key takes priority over
 * the stored text, and the error can expand to one formatted line per argument set. Equality and
 * hashing work on the computed texts along with the flags and keys.
 */
namespace Ralsalia.Management.Common
{
    using System.Globalization;

    public class ValidationProblem
    {
        private string title;
        private string error;
        private string[] titleArguments;
        private string[] errorArguments;
        private string[][] errorListArguments;

        public string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(this.TitleKey))
                {
                    // A non-empty TitleKey wins over any assigned title; the resource is read
                    // under the English culture and formatted with TitleArguments, which never
                    // yields null because an unset array reads as empty.
                    return string.Format(ValidationsResources.ResourceManager.GetString(this.TitleKey, new CultureInfo("en")), this.TitleArguments);
                }

                return this.title;
            }

            set
            {
                this.title = value;
            }
        }

        public bool Blocking { get; set; }

        public ValidationProblemCode Code { get; set; }

        public string Error
        {
            get
            {
                // With no ErrorKey the stored error is returned as set, possibly null.
                if (string.IsNullOrEmpty(this.ErrorKey))
                {
                    return this.error;
                }

                if (this.errorListArguments == null)
                {
                    // A single message formatted from ErrorArugments, which reads as an empty
                    // array when unset.
                    return string.Format(ValidationsResources.ResourceManager.GetString(this.ErrorKey, new CultureInfo("en")), this.ErrorArugments);
                }

                var errorList = string.Empty;
                // One formatted line per argument set, each followed by '\n', so the result ends
                // in a newline. Example: sets [a] and [b] with resource "{0} failed" give "a
                // failed\nb failed\n".
                foreach (var errorArgument in this.errorListArguments)
                {
                    errorList += string.Format(ValidationsResources.ResourceManager.GetString(this.ErrorKey, new CultureInfo("en")), errorArgument) + '\n';
                }

                return errorList;
            }

            set
            {
                this.error = value;
            }
        }

        public string TitleKey { get; set; }

        public string ErrorKey { get; set; }

        public string[] TitleArguments
        {
            get
            {
                return this.titleArguments ?? new string[0];
            }

            set
            {
                this.titleArguments = value;
            }
        }

        public string[] ErrorArugments
        {
            get
            {
                return this.errorArguments ?? new string[0];
            }

            set
            {
                this.errorArguments = value;
            }
        }

        public string[][] ErrorListArguments
        {
            get
            {
                return this.errorListArguments;
            }

            set
            {
                this.errorListArguments = value;
            }
        }

        public override string ToString()
        {
            return string.Format(
                "[Code={0},Blocking={1},Title={2},Error={3},TitleKey={4},ErrorKey={5}]",
                this.Code,
                this.Blocking,
                this.Title,
                this.Error,
                this.TitleKey,
                this.ErrorKey);
        }

        public bool Equals(ValidationProblem other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Compares the computed Title and Error, so resource lookups run on both sides; the
            // argument arrays take part only through those texts.
            return Equals(other.Title, this.Title)
                   && other.Blocking.Equals(this.Blocking)
                   && Equals(other.Code, this.Code)
                   && Equals(other.Error, this.Error)
                   && Equals(other.TitleKey, this.TitleKey)
                   && Equals(other.ErrorKey, this.ErrorKey);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type check, so derived instances never compare equal to this type.
            if (obj.GetType() != typeof(ValidationProblem))
            {
                return false;
            }
            return this.Equals((ValidationProblem)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines Title, Blocking, Code and Error with the multiply-by-397 and XOR
                // pattern, wrapping on overflow; the keys are left out, which keeps the hash
                // consistent with Equals because equal problems match on these four.
                var result = (this.Title != null ? this.Title.GetHashCode() : 0);
                result = (result * 397) ^ this.Blocking.GetHashCode();
                result = (result * 397) ^ this.Code.GetHashCode();
                result = (result * 397) ^ (this.Error != null ? this.Error.GetHashCode() : 0);
                return result;
            }
        }
    }
}
