/*
 * ObjectSetHolder exposes an event of this type and passes a handler to GetObjectSet.
 */
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Relations;

namespace Solvotor.Opf3 {
	public delegate void PersistentTypeSelector(object sender, FetchingStorageRecordEventArgs e);
}
