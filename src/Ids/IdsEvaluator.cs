/*
 * Checks IDS specifications against elements taken from a Revit model and returns a flat list of
 * per-requirement results plus one summary result per specification. Evaluate passes each element
 * through the specification's applicability facets, then runs every requirement facet on the
 * elements that pass. Facet dispatches on the facet kind to the entity, property, attribute,
 * material, classification and partOf checks. These feed their found and matching flags into
 * Cardinal, which turns them into an outcome according to the facet's cardinality. Information
 * that cannot be reconstructed gives Unknown or Ambiguous rather than Fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VALVINO.Ids {
internal static class IdsEvaluator {
    public static List<IdsResult> Evaluate(IdsDocument document,IList<IdsElement> elements,string ifcVersion) {
        List<IdsResult> results=new List<IdsResult>();
        foreach(IdsSpecification spec in document.Specifications){
            // A specification whose IFC versions do not include the model's version yields only a
            // NotApplicable summary and no per-element results.
            if(!spec.IfcVersions.Contains(ifcVersion)){results.Add(Summary(spec,IdsOutcome.NotApplicable,"Specifica prevista per "+string.Join(", ",spec.IfcVersions)));continue;}
            List<IdsElement> applicable=new List<IdsElement>();int uncertain=0;
            foreach(IdsElement element in elements){
                List<IdsResult> filters=spec.Applicability.Select(f=>Facet(f,element,true)).ToList();
                // An element failing any filter is skipped without a result; one with an Unknown
                // or Ambiguous filter gets a single Applicabilità result with the first such
                // outcome, counts as uncertain and is not checked further.
                if(filters.Any(r=>r.Outcome==IdsOutcome.Fail))continue;
                IdsResult applicabilityUncertainty=filters.FirstOrDefault(r=>r.Outcome==IdsOutcome.Unknown||r.Outcome==IdsOutcome.Ambiguous);
                if(applicabilityUncertainty!=null){uncertain++;results.Add(new IdsResult{ElementKey=element.Key,Specification=spec.Name,Request="Applicabilità",Outcome=applicabilityUncertainty.Outcome,Detail=applicabilityUncertainty.Detail});continue;}
                applicable.Add(element);
                foreach(IdsFacet requirement in spec.Requirements){
                    IdsResult result=Facet(requirement,element,false);
                    // Recording Prohibited lets the statistics count violated prohibitions
                    // separately.
                    result.Prohibited=requirement.Cardinality==IdsCardinality.Prohibited;
                    result.ElementKey=element.Key;result.Specification=spec.Name;result.Request=requirement.Label;
                    results.Add(result);
                }
            }
            // && binds tighter than ||, so too few elements fails only when none was uncertain,
            // while too many always fails: with MinOccurs 1, 0 applicable and 2 uncertain the
            // summary is Unknown; with MaxOccurs 2 and 3 applicable it is Fail.
            int count=applicable.Count;bool cardinalityFail=count<spec.MinOccurs&&uncertain==0||spec.MaxOccurs.HasValue&&count>spec.MaxOccurs.Value;bool countUncertain=uncertain>0;
            // Zero elements with MinOccurs 0 is NotApplicable unless MaxOccurs is exactly 0, where
            // an empty result is the expected state and passes; a null MaxOccurs compares unequal
            // to 0.
            results.Add(Summary(spec,cardinalityFail?IdsOutcome.Fail:countUncertain?IdsOutcome.Unknown:(count==0&&spec.MinOccurs==0&&spec.MaxOccurs!=0?IdsOutcome.NotApplicable:IdsOutcome.Pass),count+" elementi applicabili; "+uncertain+" da verificare. Richiesti: "+spec.MinOccurs+".."+(spec.MaxOccurs.HasValue?spec.MaxOccurs.ToString():"illimitati")));
        }
        return results;
    }
    /// <summary>
    /// SummaryOnlyCheck marks specifications without requirements, whose summary is then their only
    /// check and is counted by the statistics even when it passes.
    /// </summary>
    static IdsResult Summary(IdsSpecification spec,IdsOutcome outcome,string detail){return new IdsResult{Specification=spec.Name,Request="Numero di elementi applicabili",Summary=true,SummaryOnlyCheck=spec.Requirements.Count==0,Outcome=outcome,Detail=detail};}
    /// <summary>
    /// With applicability set, a facet acts as a filter that passes only when the information is
    /// present and matches, ignoring its cardinality; unrecognised kinds give Unknown.
    /// </summary>
    public static IdsResult Facet(IdsFacet facet,IdsElement element,bool applicability) {
        if(facet.Kind=="entity")return Entity(facet,element.Entity,element.PredefinedType,element.PredefinedTypeKnown);
        if(facet.Kind=="property")return Property(facet,element,applicability);
        if(facet.Kind=="attribute") {
            // Candidate names join the attributes that have values with those known to exist, so a
            // known attribute without a value reaches Cardinal as absent instead of Unknown.
            List<string> names=element.Attributes.Keys.Concat(element.KnownAttributes).Distinct().Where(n=>facet.Name.Matches(n,"")).ToList();
            if(names.Count==0)return IdsResult.Make(IdsOutcome.Unknown,"Attributo IFC non ricostruibile dal modello Revit: "+facet.Name,"");
            List<string> present=names.Where(n=>element.Attributes.ContainsKey(n)&&element.Attributes[n]!=null).Select(n=>element.Attributes[n]).ToList();
            // Filters and prohibitions need any one non-empty matching value, other requirements
            // need every present value to be non-empty and match: with A="x" and B="" both
            // matching the name, a required facet fails.
            bool match=present.Count>0&&(applicability||facet.Cardinality==IdsCardinality.Prohibited
                ?present.Any(v=>v!=""&&(facet.Value==null||facet.Value.Matches(v,"")))
                :present.All(v=>v!=""&&(facet.Value==null||facet.Value.Matches(v,""))));
            return Cardinal(facet,present.Count>0,match,string.Join(", ",present),applicability);
        }
        if(facet.Kind=="material"||facet.Kind=="classification") {
            bool isMaterial=facet.Kind=="material";bool known=isMaterial?element.MaterialsKnown:element.ClassificationsKnown;var all=isMaterial?element.Materials:element.Classifications;
            if(!known)return IdsResult.Make(IdsOutcome.Unknown,isMaterial?"Associazione materiali non disponibile.":"Sistema/classificazione IFC non ricostruibile da Revit.","");
            // Materials are not filtered by set; classifications keep only entries whose name
            // matches the facet's set.
            var candidates=isMaterial?all:all.Where(f=>facet.Set.Matches(f.Name,"")).ToList();
            // A facet without a value accepts any candidate, and a material can also match on its
            // category.
            bool match=candidates.Any(f=>facet.Value==null||facet.Value.Matches(f.Value,"")||(isMaterial&&facet.Value.Matches(f.Category,"")));
            return Cardinal(facet,candidates.Count>0,match,string.Join(", ",candidates.Select(f=>f.Value)),applicability);
        }
        if(facet.Kind=="partOf") {
            // An empty facet relation stands for any relation, both in this message and in the
            // parent filter below.
            if(!element.RelationsKnown)return IdsResult.Make(IdsOutcome.Unknown,"Relazione IFC "+(facet.Relation==""?"partOf":facet.Relation)+" non confermabile senza struttura IFC esportata.","");
            var parents=element.Parents.Where(p=>facet.Relation==""||p.Relation==facet.Relation);
            bool match=parents.Any(p=>Entity(facet,p.Entity,p.PredefinedType,true).Outcome==IdsOutcome.Pass);
            // Found and matching are the same flag here, so no matching parent reads as absent: a
            // required partOf fails as missing and a prohibited one passes.
            return Cardinal(facet,match,match,"",applicability);
        }
        return IdsResult.Make(IdsOutcome.Unknown,"Facet non verificabile: "+facet.Kind,"");
    }
    static IdsResult Entity(IdsFacet facet,string name,string predefined,bool predefinedKnown){
        if(string.IsNullOrEmpty(name))return IdsResult.Make(IdsOutcome.Unknown,"Classe IFC non determinata.","");
        // The element class is uppercased before matching; the predefined type is checked only
        // when the facet sets one, and an unknown value then gives Unknown rather than Fail.
        if(!facet.Name.Matches(name.ToUpperInvariant(),""))return IdsResult.Make(IdsOutcome.Fail,"Classe IFC diversa da quella richiesta.",name);
        if(facet.PredefinedType!=null){
            if(!predefinedKnown)return IdsResult.Make(IdsOutcome.Unknown,"PredefinedType IFC non disponibile.","");
            if(!facet.PredefinedType.Matches(predefined,""))return IdsResult.Make(IdsOutcome.Fail,"PredefinedType diverso da quello richiesto.",predefined);
        }
        return IdsResult.Make(IdsOutcome.Pass,"Classe IFC corrispondente.",name);
    }
    /// <summary>
    /// Prohibited fails only when the information is present and matches, so a present value
    /// outside the constraint passes; absent information passes when optional and otherwise fails,
    /// with Missing set only for Required.
    /// </summary>
    static IdsResult Cardinal(IdsFacet f,bool present,bool matches,string value,bool applicability){
        if(applicability)return IdsResult.Make(present&&matches?IdsOutcome.Pass:IdsOutcome.Fail,"Filtro di applicabilita.",value);
        if(f.Cardinality==IdsCardinality.Prohibited)return IdsResult.Make(present&&matches?IdsOutcome.Fail:IdsOutcome.Pass,present&&matches?"Informazione vietata presente.":"Informazione vietata assente.",value);
        if(!present) {IdsResult r=IdsResult.Make(f.Cardinality==IdsCardinality.Optional?IdsOutcome.Pass:IdsOutcome.Fail,f.Cardinality==IdsCardinality.Optional?"Informazione facoltativa assente.":"Informazione richiesta mancante.","");r.Missing=f.Cardinality==IdsCardinality.Required;return r;}
        return IdsResult.Make(matches?IdsOutcome.Pass:IdsOutcome.Fail,matches?"Vincolo rispettato.":"Il valore non rispetta il vincolo IDS.",value);
    }
    static IdsResult Property(IdsFacet facet,IdsElement element,bool applicability){
        // Properties are picked by name; known ones also have a verified binding to a matching
        // set, unbound ones an unverified binding, and binding ones a matching set with a mapping
        // issue.
        var nameOnly=element.Properties.Where(p=>facet.Name.Matches(p.Name,"")).ToList();
        var known=nameOnly.Where(p=>p.BindingVerified&&facet.Set.Matches(p.Set,"")).ToList();
        var unbound=nameOnly.Where(p=>!p.BindingVerified).ToList();
        var binding=nameOnly.Where(p=>facet.Set.Matches(p.Set,"")&&p.MappingIssue!="").ToList();
        // Without a verified match, mapping issues take precedence over the generic no-match
        // message, and any ambiguous mapping makes the result Ambiguous.
        if(known.Count==0&&binding.Count>0)return IdsResult.Make(binding.Any(p=>p.MappingAmbiguous)?IdsOutcome.Ambiguous:IdsOutcome.Unknown,string.Join(" ",binding.Select(p=>p.MappingIssue).Distinct()),"");
        if(known.Count==0)return IdsResult.Make(IdsOutcome.Unknown,unbound.Count>0?"Parametro candidato trovato, ma il Pset non e identificabile automaticamente.":"Nessuna corrispondenza automatica per "+facet.Set+"."+facet.Name+".",string.Join(", ",unbound.Select(p=>p.Text)));
        // Verified parameters sharing set and property name but differing in identity cannot be
        // told apart, so the result is Ambiguous instead of picking one.
        if(known.GroupBy(p=>p.Set+"\n"+p.Name).Any(g=>g.Select(p=>p.Identity).Distinct().Count()>1))return IdsResult.Make(IdsOutcome.Ambiguous,"Piu parametri distinti corrispondono alla stessa proprieta IDS.","");
        var present=known.Where(p=>p.Present).ToList();
        // A prohibited property is judged on Exists rather than Present, so merely assigning it
        // fails whatever its value.
        if(!applicability&&facet.Cardinality==IdsCardinality.Prohibited)return Bind(Cardinal(facet,known.Any(p=>p.Exists),known.Any(p=>p.Exists),"",false),known);
        // An optional property that exists without a valid value fails instead of counting as
        // absent.
        if(!applicability&&facet.Cardinality==IdsCardinality.Optional&&known.Any(p=>p.Exists&&!p.Present))return Bind(IdsResult.Make(IdsOutcome.Fail,"Proprieta facoltativa presente ma priva di un valore valido.",""),known);
        List<bool> values=new List<bool>();
        foreach(IdsProperty p in present){
            // The first present value with a stated uncertainty, or a native measure of
            // unconfirmed export type checked against a generic number, makes the whole result
            // Unknown, but only when the facet constrains data type or value.
            if((p.Uncertainty!=""||(p.NativeMeasure&&!p.ExportTypeConfirmed&&IdsValue.IsGenericNumber(facet.DataType))) && (facet.DataType!=""||facet.Value!=null))return Bind(IdsResult.Make(IdsOutcome.Unknown,p.Uncertainty!=""?p.Uncertainty:"L'IDS richiede un numero generico ma la scala di esportazione della misura Revit non e determinabile automaticamente.",p.Text),known);
            // A verified type different from the requested one counts as a failing value and is
            // tested before the checks below that would return Unknown.
            if(facet.DataType!=""&&p.TypeVerified&&p.DataType!=facet.DataType) {values.Add(false);continue;}
            // Numbers are written in round-trip invariant form so the full double is compared, and
            // booleans are normalised through IdsValue.Boolean.
            string raw=p.Number.HasValue?p.Number.Value.ToString("R",CultureInfo.InvariantCulture):(p.IsBoolean?IdsValue.Boolean(p.Text):p.Text);
            if((IdsValue.IsNumberType(facet.DataType)||(facet.Value!=null&&facet.Value.IsNumeric))&&!p.Number.HasValue)return Bind(IdsResult.Make(IdsOutcome.Unknown,"Unita/tipo numerico non confrontabile in SI.",p.Text),known);
            if(facet.DataType!=""&&!p.TypeVerified)return Bind(IdsResult.Make(IdsOutcome.Unknown,"Tipo IFC "+facet.DataType+" non determinabile con certezza dal parametro Revit.",p.Text),known);
            // The facet's data type wins when given, otherwise the property's own type drives both
            // the validity and the value check.
            string effectiveType=facet.DataType!=""?facet.DataType:p.DataType;values.Add(IdsValue.ValidType(raw,effectiveType)&&(facet.Value==null||facet.Value.Matches(raw,effectiveType)));
        }
        // As for attributes, filters and prohibitions need any passing value and requirements need
        // all; an empty list never matches.
        bool match=values.Count>0&&(applicability||facet.Cardinality==IdsCardinality.Prohibited?values.Any(x=>x):values.All(x=>x));
        IdsResult result=Cardinal(facet,present.Count>0,match,string.Join(", ",present.Select(p=>p.Text)),applicability);
        if(result.Missing){
            // When no verified parameter exists on the element or its type, the message asks for
            // assignment instead of a value.
            if(known.All(p=>!p.Exists))result.Detail="Parametro non assegnato all'elemento/tipo. Assegnalo nella tab Assignment.";
        }
        return Bind(result,known);
    }
    /// <summary>
    /// ParameterIdentity is set only when exactly one verified parameter backs the result.
    /// </summary>
    static IdsResult Bind(IdsResult result,IList<IdsProperty> known){result.Parameter=string.Join(", ",known.Select(p=>p.ParameterName).Distinct());if(known.Count==1)result.ParameterIdentity=known[0].Identity;return result;}
}
}
