using System;
using System.Collections.Generic;
using Almetia.Core.Model.External;
using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface that describes the some of the fields common to an almetia object
    /// </summary>
    public interface IAlmetiaObject
    {
        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        /// <value>The properties.</value>
        Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Gets or sets the external ID.
        /// </summary>
        /// <value>The external ID.</value>
        ExternalProperties ExternalProperties { get; set; }
        
        /// <summary>
        /// The timestamps below are nullable, so an unset time stays null rather than
        /// DateTime.MinValue. The 4x4 TransformationMatrix array holds 16 values.
        /// </summary>
        SourceProperties SourceProperties { get; set; }

        /// <summary>
        /// Gets or sets the transformation matrix. 4x4 3d affine tranformation matrix
        /// </summary>
        /// <value>The transformation matrix.</value>
        double[] TransformationMatrix { get; set; }

        /// <summary>
        /// Gets or sets the created by user.
        /// </summary>
        /// <value>The created by.</value>
        User CreatedByUser { get; set; }

        /// <summary>
        /// Gets or sets the modified by user.
        /// </summary>
        /// <value>The modified by.</value>
        User ModifiedByUser { get; set; }

        /// <summary>
        /// Gets or sets the created timestamp.
        /// </summary>
        /// <value>The created timestamp.</value>
        DateTime? CreatedTimestamp { get; set; }

        /// <summary>
        /// Gets or sets the modified timestamp.
        /// </summary>
        /// <value>The modified timestamp.</value>
        DateTime? ModifiedTimestamp { get; set; }
    }
}
